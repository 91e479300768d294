using System;
using System.Collections.Generic;
using Tellatia.UI;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia
{
    /// <summary>Accepted contract labels on the HUD.</summary>
    public sealed class HudContractTracker
    {
        /// <summary>Prefix of the compass ids for tracked contracts, followed by the contract id.</summary>
        public const string MarkerPrefix = "contract:";

        private VisualElement _root;
        private PlayerContracts _source;
        private readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// int.MinValue marks "nothing drawn yet". Update also uses it for a missing contract list,
        /// so a null source stays equal to the reset state and does not force a redraw.
        /// </summary>
        private int _revision = int.MinValue;
        private readonly Dictionary<ulong, string> _markerIds = new Dictionary<ulong, string>();
        private readonly Dictionary<ulong, string> _labels = new Dictionary<ulong, string>();
        /// <summary>
        /// Contract ids that had a compass marker published after the last UpdateMarkers. Used to
        /// withdraw markers for contracts that drop out.
        /// </summary>
        private readonly HashSet<ulong> _marked = new HashSet<ulong>();
        private readonly HashSet<ulong> _seen = new HashSet<ulong>();
        /// <summary>
        /// Scratch list reused every frame, because _marked cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private readonly List<ulong> _gone = new List<ulong>();

        /// <summary>Find the tracker element inside the HUD tree, or detach it when absent.</summary>
        public void Bind(VisualElement hud)
        {
            // A null hud or a missing element leaves _root null. Update then still tracks
            // waypoints but draws no rows.
            _root = hud?.Q("hud-contracts");
            // Rebuilding the whole stack is clearer than wiring individual rows and
            // cannot drift.
            _root?.Clear();
            // Start hidden so the first Toggle that shows the panel plays the Pop entrance.
            _root?.AddToClassList("hv-motion-hidden");
            _entries.Clear();
            _source = null;
            // Resetting source and revision forces a full Draw on the next Update, even for the
            // same contract list.
            _revision = int.MinValue;
        }

        /// <summary>Refresh the rows from the pawn's replicated contract list.</summary>
        public void Update(PlayerController pawn, bool shown)
        {
            var contracts = pawn != null ? pawn.Contracts : null;
            // A list that is not yet Known is treated the same as having no contracts.
            var active = contracts != null && contracts.Known ? contracts.Active : null;

            // Waypoints track every frame, whether or not the tracker panel itself is shown.
            // The objective provides the destination, so progress changes have no second
            // place to keep in sync.
            UpdateMarkers(pawn, active);

            // Markers were already handled above, so only the panel depends on being bound.
            if (_root == null) return;

            int revision = contracts != null ? contracts.Revision : int.MinValue;
            // The last clause clears rows when the list becomes unavailable without a revision
            // change, for example when Known drops to false.
            if (contracts != _source || revision != _revision
                || (active == null && _entries.Count > 0))
            {
                _source = contracts;
                _revision = revision;
                Draw(active);
            }

            // An empty tracker stays hidden even when the caller asks for it to be shown.
            Toggle(_root, shown && _entries.Count > 0);
        }

        /// <summary>Forget the board markers between boards.</summary>
        public void Clear()
        {
            // Clearing _labels as well means a contract that is marked again re-derives its label.
            foreach (ulong id in _marked) HudMarkers.Clear(MarkerId(id));
            _marked.Clear();
            _markerIds.Clear();
            _labels.Clear();
        }

        private void Draw(IReadOnlyList<ContractInfo> active)
        {
            // Max(1, ...) keeps at least one row when MaxActive is zero or negative. Contracts
            // past the limit get no row, but UpdateMarkers still gives them a marker.
            int limit = Mathf.Max(1, ContractCatalog.Default.MaxActive);
            int count = active != null ? Mathf.Min(active.Count, limit) : 0;

            // Rebuilding the rows on every change reads as a reset. Keeping the rows
            // when the same contracts are listed lets a progress tick animate in place instead.
            bool same = count == _entries.Count;
            // Rows match only when the ids are the same and in the same order. A reorder rebuilds
            // everything.
            for (int i = 0; same && i < count; i++)
                same = active[i] != null && active[i].Id == _entries[i].Id;

            if (same)
            {
                // Fill returns early for rows whose progress has not changed, so only the ticking
                // row animates.
                for (int i = 0; i < count; i++) Fill(_entries[i], active[i], animate: true);
                return;
            }

            _root.Clear();
            _entries.Clear();
            for (int row = 0; row < count; row++)
            {
                var contract = active[row];
                if (contract == null) continue;

                // The "first" modifier goes to the first non-null contract, which is not
                // necessarily index 0.
                var entry = Create(contract, first: _entries.Count == 0);
                Fill(entry, contract, animate: false);
                _entries.Add(entry);
                _root.Add(entry.Root);
            }

            // Stagger the new rows in when the tracker is already visible.
            if (_entries.Count > 0 && !UIMotion.IsHidden(_root))
                UIMotion.Stagger(_root, MotionEnter.Scale, 6);
        }

        private static Entry Create(ContractInfo c, bool first)
        {
            // Shown starts at int.MinValue so the first Fill always writes text and bar.
            var tag = new Entry { Id = c.Id, Shown = int.MinValue };

            // Ignore picking so the HUD never takes pointer input meant for the game.
            tag.Root = new VisualElement { pickingMode = PickingMode.Ignore };
            tag.Root.AddToClassList("hv-tracker__entry");
            if (first) tag.Root.AddToClassList("hv-tracker__entry--first");

            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("hv-tracker__head");
            var mark = new VisualElement { pickingMode = PickingMode.Ignore };
            mark.AddToClassList("hv-tracker__mark");
            var overline = new CapsLabel { text = "Contract", pickingMode = PickingMode.Ignore };
            overline.AddToClassList("hv-tracker__overline");
            head.Add(mark);
            head.Add(overline);

            // The title is written only here. A contract that keeps its id keeps its title until
            // the rows are rebuilt.
            tag.Title = new Label(ContractObjectives.Title(c)) { pickingMode = PickingMode.Ignore };
            tag.Title.AddToClassList("hv-tracker__title");

            tag.Progress = new Label { pickingMode = PickingMode.Ignore };
            tag.Progress.AddToClassList("hv-tracker__progress");

            tag.Bar = new StatBar
            {
                readout = BarReadout.None,
                max = 1f,
                pickingMode = PickingMode.Ignore,
            };
            tag.Bar.AddToClassList("hv-bar--bare");
            tag.Bar.AddToClassList("hv-bar--over-world");
            tag.Bar.AddToClassList("hv-tracker__bar");

            tag.Root.Add(head);
            tag.Root.Add(tag.Title);
            tag.Root.Add(tag.Progress);
            tag.Root.Add(tag.Bar);
            return tag;
        }

        private static void Fill(Entry entry, ContractInfo c, bool animate)
        {
            // Only a change in Progress refreshes the row. Text or fraction changes without a
            // Progress change are not shown.
            if (entry.Shown == c.Progress) return;
            entry.Shown = c.Progress;

            entry.Progress.text = ContractObjectives.ProgressText(c);
            float value = ContractObjectives.Fraction(c);
            entry.Bar.SetValue(value, animate);

            // Reaching a fraction of 1 switches both the row style and the bar colour to the
            // completed look.
            bool complete = value >= 1f;
            entry.Root.EnableInClassList("hv-tracker__entry--complete", complete);
            entry.Bar.fill = complete ? BarFill.Success : BarFill.Accent;
        }

        // Only starts a show or hide when the element is not already heading there.
        private static void Toggle(VisualElement element, bool show)
        {
            bool shown = !UIMotion.IsHidden(element) && !UIMotion.IsHiding(element);
            if (show == shown) return;
            if (show) UIMotion.Show(element, MotionEnter.Scale);
            else UIMotion.Hide(element);
        }

        private void UpdateMarkers(PlayerController pawn, IReadOnlyList<ContractInfo> active)
        {
            // _seen is rebuilt from scratch every frame. Anything not added below loses its
            // marker.
            _seen.Clear();

            if (pawn != null && active != null)
            {
                for (int i = 0; i < active.Count; i++)
                {
                    var contract = active[i];
                    var objective = contract != null ? ContractObjectives.For(contract.Kind) : null;
                    // A contract with no objective or no current target gets no marker, and any
                    // earlier one is withdrawn below.
                    if (objective == null) continue;
                    if (!objective.TryGetTarget(contract, pawn, out string scope, out Vector3 target))
                        continue;

                    string id = MarkerId(contract.Id);
                    string label = LabelFor(contract, objective);

                    // Comparing first means the compass sees one mutation per actual
                    // change rather than one every frame.
                    if (!HudMarkers.TryGet(id, out HudMarker shown) || shown.Kind != HudMarkerKind.Contract
                        || shown.Scope != scope || shown.Absolute != target || shown.Label != label)
                        HudMarkers.Set(id, HudMarkerKind.Contract, scope, target, label);

                    _seen.Add(contract.Id);
                }
            }

            // Collect first, remove after: a set cannot be modified while foreach walks it.
            _gone.Clear();
            foreach (ulong id in _marked)
                if (!_seen.Contains(id)) _gone.Add(id);

            for (int i = 0; i < _gone.Count; i++)
            {
                HudMarkers.Clear(MarkerId(_gone[i]));
                _marked.Remove(_gone[i]);
                // Dropping the cached id and label lets a contract that comes back start fresh.
                _markerIds.Remove(_gone[i]);
                _labels.Remove(_gone[i]);
            }

            // After the removals above, this leaves _marked equal to _seen.
            foreach (ulong id in _seen) _marked.Add(id);
        }

        private string MarkerId(ulong contractId)
        {
            if (!_markerIds.TryGetValue(contractId, out string id))
            {
                // Invariant culture keeps the id the same in every locale, e.g. contract 42
                // becomes "contract:42". The string is cached so no id is allocated per frame.
                id = MarkerPrefix + contractId.ToString(System.Globalization.CultureInfo.InvariantCulture);
                _markerIds[contractId] = id;
            }

            return id;
        }

        private string LabelFor(ContractInfo contract, IContractObjective objective)
        {
            // Cached for as long as the marker lives, so a later change in the objective's title
            // does not reach the compass.
            if (!_labels.TryGetValue(contract.Id, out string label))
            {
                // Contracts turned in at the board point at the delivery pad; the
                // others are labelled with the objective's own title.
                label = objective.TurnsInAtBoard ? "Delivery pad" : objective.Title(contract);
                _labels[contract.Id] = label;
            }

            return label;
        }

        private sealed class Entry
        {
            public VisualElement Root;
            public Label Title;
            public Label Progress;
            public StatBar Bar;
            public ulong Id;
            /// <summary>
            /// The Progress value last drawn, or int.MinValue before the first Fill.
            /// </summary>
            public int Shown;
        }
    }
}
