/*
 * Plays one full start of the game from host input lines at a fixed 1/60 s step, then checks the
 * guest's pawn: its name, its chunk, its height near the ground, and what a give command adds.
 * Dispose resets the engine loop, the Nebula runtime and the command line, so the next test in the
 * Engine collection opens a new scene.
 */
using System;
using System.IO;
using Nebula;
using Nebula.World;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The game's start as the host runs it: the scene builder's scene, driven by the host's input lines.</summary>
    [Collection("Engine")]
    public sealed class GameStartTests : IDisposable
    {
        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        [Fact]
        public void A_guest_joins_spawns_in_town_and_give_puts_five_iron_ore_in_the_inventory()
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            var host = new HostSession(new StringWriter());
            host.Run(1f / 60, "wait 0.5", "click join-guest", "wait 2");

            var pawn = NebulaBootstrap.Instance.Client.LocalPlayer;
            Assert.NotNull(pawn);
            var player = pawn.GetComponent<PlayerController>();
            Assert.Equal("Guest", player.PlayerName.Value);
            // The pawn's position is turned into a chunk coordinate through the grid of its
            // container, so this checks the chunk and not an exact spot.
            Assert.Equal(SystemLayout.TownChunk, NebulaChunks.GridOf(pawn.Container).CoordOf(pawn.transform.position));
            Assert.InRange(pawn.transform.position.y, -0.5f, 0.5f);

            host.Run(1f / 60, "give iron_ore 5", "wait 1");
            Assert.Equal(5, pawn.GetComponent<ItemContainer>().Primary.Count(ItemIds.IronOre));
        }
    }
}
