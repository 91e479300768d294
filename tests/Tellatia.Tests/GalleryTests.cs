using System;
using System.IO;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>Tests that build a scene on the static engine: run one at a time, apart from the others.</summary>
    [CollectionDefinition("Engine", DisableParallelization = true)]
    public sealed class EngineCollection { }

    /// <summary>The UI gallery as the host opens it, driven by the host's input lines.</summary>
    [Collection("Engine")]
    public sealed class GalleryTests : IDisposable
    {
        public void Dispose() => EngineLoop.Reset();

        [Fact]
        public void Drag_demo_refuses_a_plate_too_big_for_the_backpack_and_moves_the_ore_that_fits()
        {
            var gallery = SceneBuilder.OpenGallery();
            var output = new StringWriter();
            var host = new HostSession(output);
            host.Run(1f / 60, "click screen-tabs/Button[2]", "press drag-crate/ItemSlot[2]", "move drag-backpack");
            Assert.Equal("Too big for this backpack", gallery.dragDrop.controller.tagText);

            host.Run(1f / 60, "release drag-backpack", "wait 0.5", "press drag-crate/ItemSlot[0]", "move drag-backpack");
            Assert.Equal("Only 8 fit", gallery.dragDrop.controller.tagText);

            host.Run(1f / 60, "release drag-backpack", "wait 0.5", "show drag-backpack");
            Assert.Contains("\"0.25 / 0.25 m³\"", output.ToString());
            Assert.Contains("\"23\"", output.ToString());
        }
    }
}
