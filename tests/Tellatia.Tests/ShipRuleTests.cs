/*
 * Checks the rules behind the ship and crew jobs by calling static rules and a small tracker
 * directly, with no engine or host. The boarding and recall rules are table theories whose rows
 * spell out each case. Pad clearing is checked in three places: how its setting is parsed, its
 * left-alone test, and an idle tracker that reads a clock the test controls. The crew roster is
 * run through adding, kicking, encoding, decoding and leaving.
 */
using System;
using Nebula;
using Xunit;

namespace Tellatia.Tests
{
    /// <summary>The rules the ship and crew jobs rest on: who may board, how a recall decides, when a pad is tidied,
    /// and the crew roster's membership changes.</summary>
    public sealed class ShipRuleTests
    {
        /// <summary>
        /// Each row gives the owner, the ship's crew, the pawn and the pawn's crew. An empty owner
        /// lets anyone board, but an empty pawn identity never matches a set owner.
        /// </summary>
        [Theory]
        [InlineData("", "", "", "", true)]               // an ownerless ship: anyone
        [InlineData("a", "", "a", "", true)]             // the owner
        [InlineData("a", "", "b", "", false)]            // a stranger
        [InlineData("a", "", "", "", false)]             // no owner identity owns nothing
        [InlineData("a", "c1", "b", "c1", true)]         // a crewmate
        [InlineData("a", "c1", "b", "c2", false)]        // another crew
        public void Boarding_is_for_the_owner_and_the_ships_crew(string owner, string crew, string pawn, string pawnCrew, bool allowed) =>
            Assert.Equal(allowed, ShipAccess.CanUse(owner, crew, pawn, pawnCrew));

        /// <summary>
        /// An Answered status wins whatever the record says. For NoSuchEntity the record decides: a
        /// lease blocks restoring a Parked ship but not a Stored one, and Carried or Unreadable
        /// records are unavailable.
        /// </summary>
        [Theory]
        [InlineData(EntityRequestStatus.Answered, ShipRecordState.Stored, false, RecallAction.UseReply)]
        [InlineData(EntityRequestStatus.Unavailable, ShipRecordState.None, false, RecallAction.Unavailable)]
        [InlineData(EntityRequestStatus.NoSuchEntity, ShipRecordState.None, false, RecallAction.Spawn)]
        [InlineData(EntityRequestStatus.NoSuchEntity, ShipRecordState.Stored, true, RecallAction.RestoreAtPad)]
        [InlineData(EntityRequestStatus.NoSuchEntity, ShipRecordState.Parked, false, RecallAction.RestoreAtPad)]
        [InlineData(EntityRequestStatus.NoSuchEntity, ShipRecordState.Parked, true, RecallAction.Unavailable)]
        [InlineData(EntityRequestStatus.NoSuchEntity, ShipRecordState.Carried, false, RecallAction.Unavailable)]
        [InlineData(EntityRequestStatus.NoSuchEntity, ShipRecordState.Unreadable, false, RecallAction.Unavailable)]
        public void A_recall_uses_a_live_answer_else_spawns_or_restores_by_the_record(EntityRequestStatus status,
            ShipRecordState record, bool leased, RecallAction action) =>
            Assert.Equal(action, ShipRecall.Decide(status, record, leased));

        /// <summary>
        /// Any value that is not a positive number falls back to 600 s. That covers zero, negative
        /// numbers, text and null.
        /// </summary>
        [Theory]
        [InlineData("30", 30f)]
        [InlineData("0", 600f)]
        [InlineData("-5", 600f)]
        [InlineData("ten", 600f)]
        [InlineData(null, 600f)]
        public void The_pad_clearing_limit_falls_back_to_ten_minutes(string setting, float seconds) =>
            Assert.Equal(seconds, PadClearing.ParseLimit(setting));

        [Fact]
        public void A_ship_is_cleared_only_when_owned_and_left_alone_for_the_whole_limit()
        {
            // Only (true, false, 0, false) counts as left alone, and each of the four calls here
            // changes one part of that pattern.
            Assert.False(PadClearing.IsLeftAlone(false, false, 0, false));
            Assert.False(PadClearing.IsLeftAlone(true, true, 0, false));
            Assert.False(PadClearing.IsLeftAlone(true, false, 1, false));
            Assert.False(PadClearing.IsLeftAlone(true, false, 0, true));

            var now = 0f;
            // The tracker reads time from this lambda, so assigning to now moves its clock.
            var idle = new PadIdleTracker(() => now);
            Assert.False(idle.Observe(7, true, 10f));
            now = 9f;
            // Nine seconds alone is still below the 10 s limit.
            Assert.False(idle.Observe(7, true, 10f));
            now = 9.5f;
            Assert.False(idle.Observe(7, false, 10f));   // the owner came back: the clock starts again
            now = 19f;
            Assert.False(idle.Observe(7, true, 10f));
            now = 29f;
            // At 29 s, ten seconds have passed since the 19 s observation, so the 10 s limit is
            // reached and Observe returns true.
            Assert.True(idle.Observe(7, true, 10f));
        }

        [Fact]
        public void A_crew_takes_four_only_its_leader_kicks_and_it_ends_when_one_is_left()
        {
            // Found starts crew1 with a as leader and first member.
            var crew = CrewRoster.Found("crew1", "a", "A");
            Assert.Equal(CrewChange.Ok, crew.Add("b", "B").Result);
            Assert.Equal(CrewChange.AlreadyMember, crew.Add("b", "B").Result);
            crew.Add("c", "C");
            crew.Add("d", "D");
            // Members a to d fill the four places, so e is refused as Full.
            Assert.Equal(CrewChange.Full, crew.Add("e", "E").Result);
            // Only the leader a can kick: b is refused, and a cannot kick itself.
            Assert.Equal(CrewChange.NotLeader, crew.Kick("b", "c").Result);
            Assert.Equal(CrewChange.CannotKickSelf, crew.Kick("a", "a").Result);
            Assert.Equal(CrewChange.Ok, crew.Kick("a", "c").Result);

            // A round trip through Encode and Decode keeps the id, the leader and the three
            // members left after c was kicked.
            var copy = CrewRoster.Decode(crew.Encode());
            Assert.Equal(("crew1", "a", 3), (copy.Id, copy.LeaderIdentity, copy.Count));
            Assert.Equal(CrewChange.Ok, copy.Leave("a").Result);
            Assert.Equal("b", copy.LeaderIdentity);   // the next oldest leads
            // With only b and d left, d leaving ends the crew, asks for deletion and lists b among
            // the cleared identities.
            var end = copy.Leave("d");
            Assert.Equal((CrewChange.Ended, true), (end.Result, end.Delete));
            Assert.Contains("b", end.Cleared);
        }
    }
}
