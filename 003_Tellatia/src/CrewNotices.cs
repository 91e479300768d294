/*
 * Turns a crew notice into what a player reads: Text gives the full sentence, putting in a
 * person's name where the notice is about someone; Title gives a short heading shared by related
 * notices; IsRefusal sorts out the notices that explain why a request failed. The three constants
 * are short labels for three of the refusals. Each method is a plain switch over the notice, with
 * no state.
 */
namespace Tellatia
{
    /// <summary>
    /// What a member reads when a crew change refuses, lands, or touches them.
    /// </summary>
    public static class CrewNotices
    {
        /// <summary>
        /// Short labels for three refusals, kept apart from the longer sentences Text builds for
        /// the same notices.
        /// </summary>
        public const string CrewFullText = "Crew full";
        public const string AlreadyInYourCrewText = "Already in your crew";
        public const string InOtherCrewText = "In another crew";

        /// <summary>
        /// The name is only used by notices about a person. Null or empty becomes "They", so Joined
        /// with no name reads "You joined They's crew.", while Joined with "Scout" reads "You
        /// joined Scout's crew."
        /// </summary>
        public static string Text(CrewNotice notice, string name)
        {
            var who = string.IsNullOrEmpty(name) ? "They" : name;
            switch (notice)
            {
                case CrewNotice.InviteSent:
                    // The sixty seconds is fixed wording. This method reads no timer and has no
                    // way to learn how long an invite really lasts.
                    return $"Invite sent to {who}. It expires in 60 seconds.";
                case CrewNotice.InviteNotDelivered:
                    return $"{who} didn't get your invite. Try again.";
                case CrewNotice.CrewFull:
                    // The cap is read from CrewRoster.MaxMembers, so with it at 4 this says "up to
                    // 4 players" and follows the roster if the cap changes.
                    return $"Your crew is full. A crew has up to {CrewRoster.MaxMembers} players.";
                case CrewNotice.AlreadyInYourCrew:
                    return $"{who} is already in your crew.";
                case CrewNotice.InOtherCrew:
                    return $"{who} is in another crew. They need to leave it first.";
                case CrewNotice.TooFar:
                    return $"Get closer to {who} to invite them.";
                case CrewNotice.NoPlayer:
                    return $"No player named {who} nearby.";
                case CrewNotice.InviteExpired:
                    return "The invite expired. Ask for a new one.";
                case CrewNotice.LeaveCrewFirst:
                    return "Leave your crew before you join another.";
                case CrewNotice.CrewGone:
                    return "That crew no longer exists.";
                case CrewNotice.Joined:
                    return $"You joined {who}'s crew.";
                case CrewNotice.Left:
                    return "You left the crew.";
                case CrewNotice.NotInCrew:
                    return "You're not in a crew.";
                case CrewNotice.NotLeader:
                    return "Only the crew leader can kick members.";
                case CrewNotice.Kicked:
                    return $"{who} was kicked from the crew.";
                case CrewNotice.RemovedFromCrew:
                    return "You were kicked from the crew.";
                case CrewNotice.CrewEnded:
                    return "Your crew ended: nobody else is in it.";
                case CrewNotice.MemberJoined:
                    return $"{who} joined the crew.";
                case CrewNotice.MemberLeft:
                    return $"{who} left the crew.";
                case CrewNotice.NowLeader:
                    return "You lead the crew now.";
                case CrewNotice.Unavailable:
                    return "Crews aren't available right now. Try again.";
                // A notice with no case here gives an empty string rather than throwing, so an
                // unlisted value shows no text.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Several notices share one heading. Every notice not listed here, including all the
        /// refusals and Unavailable, falls back to the plain "Crew".
        /// </summary>
        public static string Title(CrewNotice notice)
        {
            switch (notice)
            {
                case CrewNotice.InviteSent:
                    return "Invite sent";
                case CrewNotice.Joined:
                case CrewNotice.MemberJoined:
                    return "Crew joined";
                case CrewNotice.Left:
                case CrewNotice.Kicked:
                case CrewNotice.RemovedFromCrew:
                case CrewNotice.MemberLeft:
                    return "Crew changed";
                case CrewNotice.CrewEnded:
                    return "Crew ended";
                case CrewNotice.NowLeader:
                    return "Crew leader";
                default:
                    return "Crew";
            }
        }

        /// <summary>True for notices that explain a refusal.</summary>
        public static bool IsRefusal(CrewNotice notice)
        {
            // Twelve notices count as refusals. InviteSent, Joined, Left, Kicked, RemovedFromCrew,
            // CrewEnded, MemberJoined, MemberLeft and NowLeader do not, so they report something
            // that happened rather than something refused.
            switch (notice)
            {
                case CrewNotice.InviteNotDelivered:
                case CrewNotice.CrewFull:
                case CrewNotice.AlreadyInYourCrew:
                case CrewNotice.InOtherCrew:
                case CrewNotice.TooFar:
                case CrewNotice.NoPlayer:
                case CrewNotice.InviteExpired:
                case CrewNotice.LeaveCrewFirst:
                case CrewNotice.CrewGone:
                case CrewNotice.NotInCrew:
                case CrewNotice.NotLeader:
                case CrewNotice.Unavailable:
                    return true;
            }
            // Reached by every notice not named above, including any value outside the listed
            // cases.
            return false;
        }
    }
}
