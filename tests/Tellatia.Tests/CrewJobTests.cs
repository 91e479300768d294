/*
 * Drives the crew jobs end to end. A game on the in-memory economy is opened, the guest joins, and
 * a second player named Buddy joins on its own connection. Crew notices caught from a static event
 * are then checked against each player's crew state. After an "as Buddy" line, the following lines
 * are played as Buddy and Local returns Buddy's controller.
 */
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
    /// The crew jobs through the host, with the other player (Buddy) joined on a connection of its own by the host's
    /// `join` line and acted as with `as`.
    /// </summary>
    [Collection("Engine")]
    public sealed class CrewJobTests : IDisposable
    {
        readonly StringWriter _out = new StringWriter();
        /// <summary>
        /// Every crew notice received, in order; tests check either the whole list or only the
        /// latest with [^1].
        /// </summary>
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
            // Buddy joins after the guest, so Local still returns the guest's controller when Join
            // returns.
            Run("wait 0.5", "click join-guest", "wait 2", "join Buddy", "wait 1");
            return Local();
        }

        /// <summary>
        /// Reads whichever player the host currently acts as, so its result changes after an "as"
        /// line.
        /// </summary>
        static PlayerController Local() => NebulaBootstrap.Instance.Client.LocalPlayer.GetComponent<PlayerController>();

        void Run(params string[] lines) => _host.Run(1f / 60, lines);

        [Fact]
        public void Inviting_a_player_by_name_founds_a_crew_that_ends_when_nobody_joins()
        {
            var player = Join();
            var buddy = PlayerController.All.Find(p => p.PlayerName.Value == "Buddy");
            // The invite alone makes the guest leader of a crew of one; Buddy stays outside until
            // accepting.
            Run("crewinvite Buddy", "wait 1");
            Assert.Equal(new[] { CrewNotice.InviteSent }, _notices);
            Assert.True(player.InCrew && player.IsCrewLeader);
            Assert.Single(player.CrewMembers);
            Assert.False(buddy.InCrew);   // only an accept joins

            Run("crewinvite Nobody", "wait 0.5");
            Assert.Equal(CrewNotice.NoPlayer, _notices[^1]);

            // Steps of one eighth of a second keep the 66 s wait to 528 frames instead of 3960.
            _host.Run(1f / 8, "wait 66");   // nobody joined: the founder's crew of one ends
            Assert.Equal(CrewNotice.CrewEnded, _notices[^1]);
            Assert.False(player.InCrew);
        }

        [Fact]
        public void A_crew_founded_by_one_joined_player_is_accepted_on_the_others_card_and_listed_on_its_crew_page()
        {
            var player = Join();
            Run("crewinvite Buddy", "wait 0.5", "as Buddy", "wait 0.3", "show hud-invite");
            var buddy = Local();
            Assert.Equal("Buddy", buddy.PlayerName.Value);
            Assert.Contains("Label #hud-invite-text \"Guest invites you to their crew\"", _out.ToString());

            // Holding G for a second accepts the invite shown on Buddy's card; Tab opens the tab
            // screen, and its fifth button opens the crew page that "show" prints.
            Run("hold G 1", "wait 1.2", "key Tab", "wait 0.3", "click tabscreen-tabs/Button[4]", "wait 0.3", "show page-crew");
            Assert.Equal(CrewNotice.Joined, _notices[^1]);
            // Both players now carry the same crew id, and only the founder leads.
            Assert.Equal(player.CrewId.Value, buddy.CrewId.Value);
            Assert.Equal(2, buddy.CrewMembers.Count);
            Assert.False(buddy.IsCrewLeader);
            var page = _out.ToString();
            Assert.Contains("Label #crew-count \"2/4\"", page);
            Assert.Contains("Label \"Guest\"", page);

            Run("key Tab", "crewleave", "wait 1");
            Assert.Equal(CrewNotice.Left, _notices[^1]);
            Assert.False(buddy.InCrew);
            // Buddy's leave is reported to Buddy as Left, and the guest is left with no crew at
            // all.
            Assert.False(player.InCrew);   // a crew of two that loses one ends
        }
    }
}
