/*
 * Runs an inventory drag-and-drop demo with three volume-limited containers (backpack, crate and
 * small case) and a ground area that takes anything dropped on it. Build finds the panels, fills
 * each container with starting stacks, attaches the drag controller and registers one drop target
 * per container plus one for the stage. Every drop first goes through Evaluate (or
 * EvaluateGround), then Drop (or DropOnGround), which moves counts with Take and Put and
 * re-renders every container it changed. Each container's item list is the only source of truth,
 * so Render rebuilds its slots from that list after every change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Tellatia.UI.Gallery
{
    /// <summary>
    /// Three containers with finite capacity in cubic metres, plus the ground. Quick transfer moves a stack between the backpack and the visible side container; dropping off any panel drops it on the ground.
    /// </summary>
    public sealed class DragDropDemo
    {
        /// <summary>
        /// Added to the remaining space before dividing by a unit volume, so that float rounding in
        /// summed volumes does not lose a whole unit that should just fit.
        /// </summary>
        const float Epsilon = 1e-5f;

        /// <summary>
        /// One item type, with its volume per unit in m³. Its instances are shared statics, so
        /// reference equality identifies a type in Put and in slotByDef.
        /// </summary>
        sealed class ItemDef
        {
            public string title;
            public string glyph;
            public ItemCategory category;
            public float volume;
        }

        sealed class Stack
        {
            public ItemDef def;
            public int count;
            /// <summary>
            /// Total m³ of this stack; for example, 40 plant fiber give 40 × 0.002 = 0.08.
            /// </summary>
            public float volume => def.volume * count;
        }

        sealed class Box
        {
            public string title;
            public string noun;
            public float capacity;
            public int slots;
            public readonly List<Stack> stacks = new List<Stack>();
            /// <summary>
            /// Rebuilt on every Render and read by Drop to return the target's slot after a move.
            /// </summary>
            public readonly Dictionary<ItemDef, ItemSlot> slotByDef = new Dictionary<ItemDef, ItemSlot>();
            public VisualElement grid;
            public StatBar bar;
            public Label meta;
            public DropTarget target;

            public float used
            {
                // Recomputed from the stacks on each read, so it cannot drift from the contents.
                get { float v = 0f; foreach (var s in stacks) v += s.volume; return v; }
            }
        }

        static readonly ItemDef s_Fiber = new ItemDef { title = "Plant fiber", glyph = "stack", category = ItemCategory.Resource, volume = 0.002f };
        static readonly ItemDef s_Copper = new ItemDef { title = "Copper ore", glyph = "ring", category = ItemCategory.Resource, volume = 0.004f };
        static readonly ItemDef s_Healkit = new ItemDef { title = "Healkit", glyph = "cross", category = ItemCategory.Consumable, volume = 0.005f };
        static readonly ItemDef s_CellPack = new ItemDef { title = "Power cell pack", glyph = "diamond", category = ItemCategory.Component, volume = 0.06f };
        static readonly ItemDef s_Lens = new ItemDef { title = "Mining laser lens", glyph = "blade", category = ItemCategory.Tool, volume = 0.002f };
        static readonly ItemDef s_Plate = new ItemDef { title = "Alloy plate", glyph = "diamond", category = ItemCategory.Component, volume = 0.01f };
        static readonly ItemDef s_Scrap = new ItemDef { title = "Scrap metal", glyph = "stack", category = ItemCategory.Resource, volume = 0.005f };
        static readonly ItemDef s_Cell = new ItemDef { title = "Power cell", glyph = "ring", category = ItemCategory.Component, volume = 0.008f };
        static readonly ItemDef s_Hull = new ItemDef { title = "Hull plate", glyph = "pack", category = ItemCategory.Component, volume = 0.4f };

        readonly VisualElement m_Root;
        readonly ToastStack m_Toasts;
        /// <summary>
        /// Holds the containers in creation order; BoxOf searches it to find which container owns a
        /// stack.
        /// </summary>
        readonly List<Box> m_Boxes = new List<Box>();

        Box m_Backpack;
        Box m_Crate;
        Box m_Case;
        TabBar m_Tabs;

        public DragDropController controller { get; private set; }

        public DragDropDemo(VisualElement root, ToastStack toasts)
        {
            m_Root = root;
            m_Toasts = toasts;
        }

        public void Build()
        {
            var backpackPanel = m_Root.Q("drag-backpack");
            var cratePanel = m_Root.Q("drag-crate");
            var casePanel = m_Root.Q("drag-case");
            var stage = m_Root.Q("drag-stage");
            if (backpackPanel == null || cratePanel == null || casePanel == null || stage == null) return;
            // A panel that already has children means Build has run before, so a second call
            // leaves everything as it is.
            if (backpackPanel.childCount > 0) return;

            m_Tabs = m_Root.Q<TabBar>("drag-tabs");

            m_Backpack = CreateBox(
                backpackPanel, "Backpack", "backpack", "pack", capacity: 0.25f, slots: 10,
                (s_Fiber, 40), (s_Copper, 15), (s_Healkit, 3), (s_CellPack, 1), (s_Lens, 1)
            );
            m_Crate = CreateBox(
                cratePanel, "Crate", "crate", "stack", capacity: 1.0f, slots: 15,
                (s_Copper, 60), (s_Fiber, 25), (s_Hull, 1), (s_Plate, 12), (s_Scrap, 20), (s_Cell, 6)
            );
            m_Case = CreateBox(
                casePanel, "Small case", "case", "diamond", capacity: 0.1f, slots: 5,
                (s_Healkit, 2)
            );

            // The quick-transfer callbacks below need the controller, so they can only be set
            // after Attach.
            controller = DragDropController.Attach(m_Root);

            // Quick transfer: from the backpack to the visible side container, from anywhere else to the backpack.
            controller.quickTransferTarget = source =>
            {
                // BoxOf returns null once a stack has been emptied and removed, so a stale source
                // gets no quick-transfer target.
                var from = BoxOf(source.item as Stack);
                if (from == null) return null;
                return from == m_Backpack ? VisibleSideBox().target : m_Backpack.target;
            };
            controller.quickTransferRejected += (payload, target, result) =>
                m_Toasts?.Push("Can't move item", result.message + ".", ToastKind.Danger);

            stage.AddManipulator(new DropTarget(EvaluateGround, DropOnGround) { isWorld = true });

            foreach (var box in m_Boxes) Render(box, animate: false);
        }

        Box VisibleSideBox()
        {
            // Tab index 1 selects the small case; any other index, or a missing tab bar, selects
            // the crate.
            return m_Tabs != null && m_Tabs.selectedIndex == 1 ? m_Case : m_Crate;
        }

        Box CreateBox(
            VisualElement panel, string title, string noun, string glyph, float capacity, int slots,
            params (ItemDef, int)[] contents
        ) {
            var box = new Box { title = title, noun = noun, capacity = capacity, slots = slots };
            foreach (var (def, count) in contents) box.stacks.Add(new Stack { def = def, count = count });

            var header = new VisualElement();
            header.AddToClassList("hv-panel__header");
            var icon = new VisualElement();
            icon.AddToClassList("hv-panel__icon");
            var g = Glyph(glyph);
            g.AddToClassList("hv-glyph--small");
            g.AddToClassList("hv-glyph--on-accent");
            icon.Add(g);
            header.Add(icon);
            var heading = new CapsLabel { text = title };
            heading.AddToClassList("hv-panel__title");
            header.Add(heading);
            box.meta = new Label();
            box.meta.AddToClassList("hv-panel__meta");
            header.Add(box.meta);
            panel.Add(header);

            var body = new VisualElement();
            body.AddToClassList("hv-panel__body");

            box.bar = new StatBar { label = "Volume", readout = BarReadout.Fraction, max = capacity };
            box.bar.AddToClassList("hv-gallery__drag-bar");
            body.Add(box.bar);

            var scroll = new SmoothScrollView(ScrollViewMode.Vertical);
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            scroll.AddToClassList("hv-scroll");
            scroll.AddToClassList("hv-gallery__drag-scroll");
            box.grid = new VisualElement();
            box.grid.AddToClassList("hv-gallery__drag-grid");
            scroll.Add(box.grid);
            body.Add(scroll);
            panel.Add(body);

            // The lambdas capture this box, so one pair of rule methods serves all containers.
            box.target = new DropTarget(
                payload => Evaluate(box, payload), (payload, r) => Drop(box, payload, r)
            );
            panel.AddManipulator(box.target);
            m_Boxes.Add(box);
            return box;
        }

        // MARK: Rules — containers. Capacity in m³; as much as fits is accepted.

        DropResult Evaluate(Box box, DragPayload payload)
        {
            // Dropping a payload back on the container it came from does nothing and is not shown
            // as a rejection.
            if (payload.origin == box.target) return DropResult.None;

            var entries = 0;
            var fits = 0;
            var volume = 0f;
            var left = box.capacity - box.used;
            foreach (var entry in payload.entries)
            {
                var def = (entry.item as Stack)?.def;
                // Skips anything that is not a stack, and any type whose single unit is larger
                // than the whole capacity. Example: a 0.4 m³ hull plate can never enter the 0.1 m³
                // case, so if nothing else is dragged, entries stays 0.
                if (def == null || def.volume > box.capacity + Epsilon) continue;
                entries += entry.count;
                volume += def.volume * entry.count;
                // Fills the remaining space greedily in payload order. Example: the backpack
                // starts at 0.217 of 0.25 m³, leaving 0.033. For 12 alloy plates at 0.01,
                // floor(0.03301 / 0.01) = 3, so fits is 3.
                var n = Math.Min(entry.count, (int)Math.Floor((left + Epsilon) / def.volume));
                fits += n;
                left -= n * def.volume;
            }

            // Every dragged type was larger than the whole container.
            if (entries == 0) return DropResult.Reject($"Too big for this {box.noun}");
            // The reported volume is the full payload's volume, not the amount that is missing.
            if (fits == 0) return DropResult.Reject($"Not enough space: needs {Volume(volume)} m³");
            // Continuing the example above, 3 < 12 accepts 3 plates and leaves 9 behind.
            if (fits < payload.totalCount) return DropResult.AcceptPartial(fits);
            return DropResult.Accept();
        }

        VisualElement Drop(Box box, DragPayload payload, DropResult result)
        {
            // Recomputes against the current contents rather than trusting the evaluated count,
            // and also caps by stack.count in case the source stack has shrunk since the drag
            // began.
            var left = box.capacity - box.used;
            ItemDef sample = null;
            // Seeded with the target so it re-renders even when nothing moved.
            var touched = new HashSet<Box> { box };
            foreach (var entry in payload.entries)
            {
                if (!(entry.item is Stack stack)) continue;
                var source = BoxOf(stack);
                if (source == null || stack.def.volume > box.capacity + Epsilon) continue;
                var n = Math.Min(Math.Min(entry.count, stack.count), (int)Math.Floor((left + Epsilon) / stack.def.volume));
                if (n <= 0) continue;
                left -= n * stack.def.volume;
                // Take runs before Put, and Put merges into an existing stack of the same type
                // instead of adding a duplicate.
                Take(source, stack, n);
                Put(box, stack.def, n);
                touched.Add(source);
                sample = sample ?? stack.def;
            }
            foreach (var b in touched) Render(b, animate: true);
            // The lookup must follow Render, which rebuilt slotByDef. It returns the target's slot
            // for the first type moved, or null when nothing moved.
            if (sample == null || !box.slotByDef.TryGetValue(sample, out var slot)) return null;
            return slot;
        }

        // MARK: Rules — ground. The ground never rejects: anything dropped there leaves its container.

        DropResult EvaluateGround(DragPayload payload)
        {
            return DropResult.Accept("Drop on the ground");
        }

        VisualElement DropOnGround(DragPayload payload, DropResult result)
        {
            // Starts empty, unlike Drop, because the ground has no display of its own.
            var touched = new HashSet<Box>();
            var dropped = 0;
            ItemDef sample = null;
            var batches = 0;
            foreach (var entry in payload.entries)
            {
                if (!(entry.item is Stack stack)) continue;
                var source = BoxOf(stack);
                if (source == null) continue;
                // Drops the whole dragged amount with no space check; the taken units are not
                // stored anywhere.
                var n = Math.Min(entry.count, stack.count);
                Take(source, stack, n);
                touched.Add(source);
                dropped += n;
                sample = stack.def;
                // Counts entries that removed items, and picks the toast wording: one entry gives
                // "Dropped 15 copper ore", several give "Dropped N items".
                batches++;
            }
            foreach (var box in touched) Render(box, animate: true);

            if (dropped > 0)
            {
                var message = batches == 1
                    ? $"Dropped {dropped} {sample.title.ToLowerInvariant()}"
                    : $"Dropped {dropped} items";
                m_Toasts?.Push(message);
            }
            return null;
        }

        static void Take(Box from, Stack stack, int n)
        {
            stack.count -= n;
            // An emptied stack leaves the list, so BoxOf no longer finds it and later drops skip
            // it.
            if (stack.count <= 0) from.stacks.Remove(stack);
        }

        static void Put(Box into, ItemDef def, int n)
        {
            foreach (var stack in into.stacks)
            {
                // Reference comparison on the shared ItemDef keeps at most one stack per type when
                // stacks come in through Put.
                if (stack.def == def) { stack.count += n; return; }
            }
            into.stacks.Add(new Stack { def = def, count = n });
        }

        Box BoxOf(Stack stack)
        {
            if (stack == null) return null;
            foreach (var box in m_Boxes)
            {
                // A linear search over every container, with Contains comparing by reference.
                if (box.stacks.Contains(stack)) return box;
            }
            return null;
        }

        void Render(Box box, bool animate)
        {
            // Rebuilt rather than recycled: slots can appear and disappear.
            box.grid.Clear();
            box.slotByDef.Clear();
            // Shows at least the container's nominal slot count, padding with empty slots, but
            // grows past it if there are more stacks, so no stack is ever hidden.
            var slotCount = Math.Max(box.slots, box.stacks.Count);
            for (var i = 0; i < slotCount; i++)
            {
                var slot = new ItemSlot();
                if (i < box.stacks.Count)
                {
                    var stack = box.stacks[i];
                    slot.category = stack.def.category;
                    slot.quantity = stack.count;
                    slot.Add(Glyph(stack.def.glyph));
                    // The count is read through a closure at drag time, so a slot reports the live
                    // count after partial moves.
                    slot.AddManipulator(new DragSource(stack, () => stack.count));
                    // If two stacks shared a type, the later slot would replace the earlier one
                    // here.
                    box.slotByDef[stack.def] = slot;
                }
                else slot.empty = true;
                box.grid.Add(slot);
            }

            var used = box.used;
            box.bar.max = box.capacity;
            box.bar.SetValue(used, animate);
            // The invariant culture keeps the decimal point the same in every locale; for example,
            // 0.217 used gives "0.22 / 0.25 m³".
            box.meta.text = string.Format(CultureInfo.InvariantCulture, "{0:0.00} / {1:0.00} m³", used, box.capacity);
        }

        static string Volume(float cubicMeters)
        {
            // Values strictly between 0 and 0.1 get a third decimal, so 0.004 shows as "0.004"
            // rather than "0.00". Larger values and zero use two decimals, as in "0.25" and
            // "0.00".
            return cubicMeters.ToString(cubicMeters < 0.1f && cubicMeters > 0f ? "0.00#" : "0.00", CultureInfo.InvariantCulture);
        }

        static VisualElement Glyph(string kind)
        {
            // Picking is ignored so the glyph and its parts never take pointer events away from
            // the slot that carries the drag source.
            var g = new VisualElement { pickingMode = PickingMode.Ignore };
            g.AddToClassList("hv-glyph");
            g.AddToClassList("hv-glyph--" + kind);
            switch (kind)
            {
                case "ring":
                case "diamond":
                    g.Add(Part("hv-glyph__core"));
                    break;
                case "cross":
                    g.Add(Part("hv-glyph__bar"));
                    g.Add(Part("hv-glyph__bar", "hv-glyph__bar--h"));
                    break;
                case "stack":
                    g.Add(Part("hv-glyph__bar"));
                    g.Add(Part("hv-glyph__bar"));
                    g.Add(Part("hv-glyph__bar", "hv-glyph__bar--short"));
                    break;
                // Kinds without a case, such as "pack" and "blade", get a single bar and are told
                // apart only by their hv-glyph--kind class.
                default:
                    g.Add(Part("hv-glyph__bar"));
                    break;
            }
            return g;
        }

        static VisualElement Part(params string[] classes)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            foreach (var c in classes) e.AddToClassList(c);
            return e;
        }
    }
}
