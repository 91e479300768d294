/*
 * Runs UI tests against the gallery scene, which SceneBuilder opens and a HostSession drives with
 * input lines. The Engine collection defined here keeps every scene-building test class from
 * running in parallel with another. Dispose resets the engine loop after each test. Assertions
 * read either component state directly or the labels that "show" lines print.
 */
using System;
using System.IO;
using Tellatia.Host;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;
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
        /// <summary>
        /// Only the engine loop is reset, as no game session is opened here.
        /// </summary>
        public void Dispose() => EngineLoop.Reset();

        [Fact]
        public void Drag_demo_refuses_a_plate_too_big_for_the_backpack_and_moves_the_ore_that_fits()
        {
            var gallery = SceneBuilder.OpenGallery();
            var output = new StringWriter();
            var host = new HostSession(output);
            host.Run(1f / 60, "click screen-tabs/Button[2]", "press drag-crate/ItemSlot[2]", "move drag-backpack");
            // Dragging the plate over the backpack sets the refusal tag before any release.
            Assert.Equal("Too big for this backpack", gallery.dragDrop.controller.tagText);

            host.Run(1f / 60, "release drag-backpack", "wait 0.5", "press drag-crate/ItemSlot[0]", "move drag-backpack");
            // Only part of the ore stack fits, and the tag gives the count that will move.
            Assert.Equal("Only 8 fit", gallery.dragDrop.controller.tagText);

            host.Run(1f / 60, "release drag-backpack", "wait 0.5", "show drag-backpack");
            // After the drop, the backpack shows its volume full.
            Assert.Contains("\"0.25 / 0.25 m³\"", output.ToString());
            Assert.Contains("\"23\"", output.ToString());
        }

        [Fact]
        public void Auditioning_an_event_plays_its_clip_from_the_sound_bank()
        {
            // UISound reads the settings asset once a process; a stand-in restart destroys what an earlier test read.
            UISound.bank = Resources.Load<UISoundSettings>(UISound.SettingsResource).bank;
            SceneBuilder.OpenGallery();
            new HostSession(new StringWriter()).Run(1f / 60, "click screen-tabs/Button[1]", "click sound-events/CapsButton[2]");
            var sources = UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
            // The clip is named after its event, so a playing source with the Press clip shows the
            // audition went through the bank.
            Assert.Contains(sources, s => s.isPlaying && s.clip.name == UISoundEvent.Press);
        }

        [Fact]
        public void The_wheel_scrolls_the_backpack_list_smoothly()
        {
            var gallery = SceneBuilder.OpenGallery();
            var scroll = gallery.GetComponent<UIDocument>().rootVisualElement.Q("drag-backpack").Q<SmoothScrollView>();
            var host = new HostSession(new StringWriter());
            host.Run(1f / 60, "click screen-tabs/Button[2]", "wheel drag-backpack/SmoothScrollView[0] -1");
            // One wheel notch moves only the target at once, to 96, while the offset starts at 0;
            // half a second later the offset has eased to within 0.5 of it.
            Assert.Equal((0f, 96f), (scroll.scrollOffset.y, scroll.scroller.targetOffset.y));
            host.Run(1f / 60, "wait 0.5");
            Assert.Equal(96f, scroll.scrollOffset.y, 0.5f);
        }
    }
}
