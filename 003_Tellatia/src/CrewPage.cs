using System;
using System.Collections.Generic;
using System.Globalization;
using Nebula;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>The status overlay's Crew page. It reads the pawn's crew summary, the pending
    /// invite, and crew status; leave, accept and kick actions go through the pawn's crew
    /// requests.</summary>
    public sealed class CrewPage
    {
        /// <summary>Holds {0}: the bound invite key (or the keyboard "G" default).</summary>
        public const string EmptyText = "Look at a player and press ({0}) to invite them.";
        public const string LeaderOverline = "Leader";
        public const string MemberOverline = "Crew member";
        public const string YouText = "You";

        /// <summary>Holds {0}: inviter's display name.</summary>
        public const string InviteTitle = "{0} invites you to their crew";

        /// <summary>Holds {0}: whole seconds left.</summary>
        public const string InviteExpires = "Expires in {0} s";

        /// <summary>Shown when the invite is held back because you're already in a crew.</summary>
        public const string InviteInCrew = "Leave your crew to accept this invite.";
        public const string KickLabel = "Kick";

        private readonly Label _count;
        private readonly Label _emptyText;
        private readonly VisualElement _members;
        private readonly VisualElement _empty;
        private readonly VisualElement _footer;
        private readonly VisualElement _invite;
        private readonly VisualElement _noInvite;
        private readonly VisualElement _inviteFooter;
        private readonly UI.ListRow _inviteRow;
        private readonly UI.CapsButton _leave;
        private readonly UI.CapsButton _accept;
        private PlayerController _pawn;

        private string _shownSummary;
        private bool _shownLeader;
        private readonly List<CrewRoster.SummaryMember> _shownMembers = new List<CrewRoster.SummaryMember>();
        private string _shownEmptyKey;
        /// <summary>
        /// int.MinValue and -1 never match a real render, so the first UpdateInvite always draws.
        /// </summary>
        private int _shownInviteSeconds = int.MinValue;
        private int _shownInviteState = -1;
        private string _shownInviteFrom;

        public CrewPage(VisualElement root)
        {
            _count = root.Q<Label>("crew-count");
            _members = root.Q("crew-members");
            _empty = root.Q("crew-empty");
            _emptyText = root.Q<Label>("crew-empty-text");
            _footer = root.Q("crew-footer");
            _leave = root.Q<UI.CapsButton>("crew-leave");
            _invite = root.Q("crew-invite");
            _inviteRow = root.Q<UI.ListRow>("crew-invite-row");
            _noInvite = root.Q("crew-no-invite");
            _inviteFooter = root.Q("crew-invite-footer");
            _accept = root.Q<UI.CapsButton>("crew-accept");

            // Leaving and accepting fire once the button has been held.
            _leave.held += () => _pawn?.RequestCrewLeave();
            _accept.held += () => _pawn?.RequestCrewAccept();

            // Static rows are authored in the panel; member rows and kick buttons are
            // runtime-added in here.
            _members.Clear();
        }

        public void Update(PlayerController pawn)
        {
            _pawn = pawn;
            // With no pawn the page keeps its last render, but the handlers see the null _pawn and
            // do nothing.
            if (pawn == null) return;
            Render(new View
            {
                Summary = pawn.InCrew ? pawn.CrewSummary.Value : "",
                Me = pawn.CrewIdentity,
                Leader = pawn.IsCrewLeader,
                InCrew = pawn.InCrew,
                InviteFrom = pawn.HasPendingCrewInvite ? pawn.PendingCrewInviteFrom : "",
                InviteSeconds = Mathf.CeilToInt(pawn.PendingCrewInviteSecondsLeft)
            });
        }

        /// <summary>What the page shows — taken from the pawn's crew state.</summary>
        public struct View
        {
            public string Summary;
            public string Me;
            public bool Leader;
            public bool InCrew;
            public string InviteFrom;
            public int InviteSeconds;
        }

        /// <summary>Applies a view directly — the update path, and a way to fill the rows
        /// without a pawn.</summary>
        public void Render(View view)
        {
            UpdateMembers(view.Summary ?? "", view.Me ?? "", view.Leader);
            UpdateEmptyText();
            UpdateInvite(view.InviteFrom ?? "", view.InviteSeconds, view.InCrew);
        }

        /// <summary>Drops the render cache so the next render rebuilds the rows even when the
        /// crew state is unchanged.</summary>
        public void Invalidate()
        {
            _shownSummary = null;
            _shownEmptyKey = null;
            _shownInviteFrom = null;
            // _shownInviteSeconds and _shownLeader are left as they are; resetting the state alone
            // is enough to force the redraw.
            _shownInviteState = -1;
        }

        private void UpdateMembers(string summary, string me, bool leader)
        {
            // The rows are rebuilt only when the summary string or leader flag changes. Invalidate
            // nulls _shownSummary so the next call always differs.
            if (summary == _shownSummary && leader == _shownLeader) return;
            _shownSummary = summary;
            _shownLeader = leader;

            CrewRoster.ParseSummary(summary, _shownMembers);
            // Membership is judged by the parsed rows, not the pawn's InCrew flag, so an empty or
            // unparsable summary shows the empty state.
            bool inCrew = _shownMembers.Count > 0;

            _count.text = string.Format(CultureInfo.InvariantCulture, "{0}/{1}",
                _shownMembers.Count, 4);

            _members.Clear();
            foreach (CrewRoster.SummaryMember member in _shownMembers)
                _members.Add(MemberRow(member, member.Identity == me, leader && member.Identity != me));

            Show(_members, inCrew);
            Show(_empty, !inCrew);
            Show(_footer, inCrew);

            if (inCrew) UI.UIMotion.Stagger(_members, UI.MotionEnter.UpSmall, 6);
        }

        /// <summary>One runtime member row: the shared list row over the mark slot,
        /// optionally with the hold-to-confirm kick action on the right.</summary>
        private VisualElement MemberRow(CrewRoster.SummaryMember member, bool isMe, bool canKick)
        {
            var row = new VisualElement();
            row.AddToClassList("hv-crew-row");

            var line = new UI.ListRow
            {
                overline = member.IsLeader ? LeaderOverline : MemberOverline,
                title = member.Name,
                description = isMe ? YouText : ""
            };
            line.AddToClassList("hv-crew-row__row");

            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("hv-crew-mark");
            line.Add(mark);
            row.Add(line);

            if (canKick)
            {
                // Copied into a local so each button's handler keeps its own member's identity.
                string identity = member.Identity;
                var kick = new UI.CapsButton(KickLabel) { hold = UI.HoldMode.Short };
                kick.AddToClassList("hv-button");
                kick.AddToClassList("hv-button--danger");
                kick.AddToClassList("hv-button--small");
                kick.AddToClassList("hv-crew-row__action");
                kick.held += () => _pawn?.RequestCrewKick(identity);
                row.Add(kick);
            }
            return row;
        }

        private void UpdateEmptyText()
        {
            // With controls not ready the lookup gets null. An empty result falls back to the
            // keyboard "G".
            string key = InputGlyphs.For(GameControls.Ready ? GameControls.CrewInvite : null);
            if (key.Length == 0) key = "G";
            // The text is only reformatted when the shown key changes, for example after a rebind
            // or a device switch.
            if (key == _shownEmptyKey) return;
            _shownEmptyKey = key;
            _emptyText.text = string.Format(CultureInfo.InvariantCulture, EmptyText, key);
        }

        private void UpdateInvite(string from, int seconds, bool inCrew)
        {
            bool has = from.Length > 0;
            // State 2 shows the invite but keeps the accept footer hidden, so an invite cannot be
            // accepted while you are in a crew.
            int state = !has ? 0 : inCrew ? 2 : 1;  // none / invite / unavailable
            // With no invite, seconds is pinned to 0 so a drifting timer does not cause needless
            // redraws.
            if (!has) seconds = 0;
            // The timer is compared in whole seconds, so the text updates about once per second
            // rather than every frame.
            if (state == _shownInviteState && seconds == _shownInviteSeconds && from == _shownInviteFrom)
                return;
            _shownInviteState = state;
            _shownInviteSeconds = seconds;
            _shownInviteFrom = from;

            Show(_invite, has);
            Show(_noInvite, !has);
            Show(_inviteFooter, state == 1);
            if (!has) return;

            _inviteRow.title = string.Format(CultureInfo.InvariantCulture, InviteTitle, from);
            _inviteRow.description = state == 2
                ? InviteInCrew
                : string.Format(CultureInfo.InvariantCulture, InviteExpires, seconds);
            _inviteRow.unavailable = state == 2;
        }

        private static void Show(VisualElement element, bool show)
        {
            element.EnableInClassList("hv-motion-hidden", !show);
        }
    }
}
