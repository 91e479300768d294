using System;
using System.Collections.Generic;
using System.IO;
using Nebula;
using Tellatia.Host;
using UnityEngine;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>
    /// The crew jobs through the host. The stand-in has one client, so the other player (Buddy) joins the host the way
    /// the client's join does (the game mode's spawn, owned by a second connection id) and acts only on the worker:
    /// the local player invites Buddy, and Buddy's crew invites the local player through the crew service's own calls.
    /// </summary>
    [Collection("Engine")]
    public sealed class CrewJobTests : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        readonly List<CrewNotice> _notices = new List<CrewNotice>();
        HostSession _host;

        public void Dispose()
        {
            EngineLoop.Reset();
            NebulaRuntime.Reset();
            CommandLine.Set(null);
        }

        PlayerController Join()
        {
            SceneBuilder.OpenGame(new[] { "-tellatia-economy", "memory" });
            _host = new HostSession(_out);
            PlayerController.CrewNoticeReceived += (_, notice, _) => _notices.Add(notice);
            Run("wait 0.5", "click join-guest", "wait 2");
            return NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();
        }

        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        /// <summary>Buddy logs in on connection 2 and spawns through the game mode, as the client's join does.</summary>
        PlayerController Buddy(PlayerController player)
        {
            var worker = NebulaBootstrap.Instance.Worker;
            NetworkIdentity buddy = null;
            TellatiaGameMode.Instance.BeginSpawnPlayer(worker, new PlayerInfo(2, "Buddy", "", false), player.Container, spawn =>
            {
                buddy = spawn();
                if (!buddy.IsSpawned) worker.Spawn(buddy, player.Container, 2);
            });
            Run("wait 1");
            return buddy.GetComponent<PlayerController>();
        }

        [Fact]
        public void Inviting_a_player_by_name_founds_a_crew_that_ends_when_nobody_joins()
        {
            var player = Join();
            var buddy = Buddy(player);
            Run("crewinvite Buddy", "wait 1");
            Assert.Equal(new[] { CrewNotice.InviteSent }, _notices);
            Assert.True(player.InCrew && player.IsCrewLeader);
            Assert.Single(player.CrewMembers);
            Assert.False(buddy.InCrew);   // only an accept joins

            Run("crewinvite Nobody", "wait 0.5");
            Assert.Equal(CrewNotice.NoPlayer, _notices[^1]);

            _host.Run(1f / 8, "wait 66");   // nobody joined: the founder's crew of one ends
            Assert.Equal(CrewNotice.CrewEnded, _notices[^1]);
            Assert.False(player.InCrew);
        }

        [Fact]
        public void An_accepted_invite_joins_the_crew_shown_on_the_crew_page_and_leaving_ends_it()
        {
            var player = Join();
            var buddy = Buddy(player);
            var crewId = CrewRoster.NewId();
            CrewService.Create(CrewRoster.Found(crewId, buddy.CrewIdentity, "Buddy"), ok =>
                CrewService.SendInvite(player.CrewIdentity, crewId, buddy.CrewIdentity, "Buddy", _ => { }));
            Run("wait 1");
            Assert.Equal("Buddy", player.PendingCrewInviteFrom);

            Run("crewaccept", "wait 1", "key Tab", "wait 0.3", "click tabscreen-tabs/Button[4]", "wait 0.3", "show page-crew");
            Assert.Equal(CrewNotice.Joined, _notices[^1]);
            Assert.Equal(crewId, player.CrewId.Value);
            Assert.Equal(2, player.CrewMembers.Count);
            Assert.False(player.IsCrewLeader);
            var page = _out.ToString();
            Assert.Contains("Label #crew-count \"2/4\"", page);
            Assert.Contains("Buddy", page);

            Run("key Tab", "crewleave", "wait 1");
            Assert.Equal(CrewNotice.Left, _notices[^1]);
            Assert.False(player.InCrew);
        }
    }
}
