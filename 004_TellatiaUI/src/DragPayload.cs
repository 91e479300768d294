using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Tellatia.UI
{
    // One grabbed source within a drag.
    public sealed class DragEntry
    {
        readonly DragPayload m_Payload;
        readonly int m_Stack;

        internal DragEntry(DragPayload payload, DragSource source)
        {
            m_Payload = payload;
            this.source = source;
            // The stack is read once, here, so later changes to the live source do not change this
            // entry.
            m_Stack = source.stack;
        }

        public DragSource source { get; }

        public object item => source.item;

        // The stack size when the grab began.
        public int stack => m_Stack;

        // What this entry contributes to the drag; follows the payload's
        // current amount.
        public int count => DragAmounts.Of(m_Stack, m_Payload.amount);
    }

    /// <summary>
    /// Everything a drop can want: the grabbed stacks, the amount, the mode
    /// and the target the drag started from.
    /// </summary>
    public sealed class DragPayload
    {
        readonly List<DragEntry> m_Entries = new List<DragEntry>();
        DragEntry m_Primary;

        internal DragPayload(
            DragMode mode, DragAmount amount, IEnumerable<DragSource> sources,
            DropTarget origin)
        {
            this.mode = mode;
            this.amount = amount;
            this.origin = origin;
            // One entry per source, in the order given; an empty sequence leaves the payload with
            // no entries and a null primary.
            foreach (var source in sources)
            {
                m_Entries.Add(new DragEntry(this, source));
            }
        }

        public DragMode mode { get; }

        // Settable internally: the amount can change mid-drag.
        public DragAmount amount { get; internal set; }

        /// <summary>Where the grab started.</summary>
        public DropTarget origin { get; }

        public IReadOnlyList<DragEntry> entries => m_Entries;

        /// <summary>The entry the pointer actually grabbed, else the first
        /// one.</summary>
        public DragEntry primary => m_Primary ?? (m_Entries.Count > 0 ? m_Entries[0] : null);

        /// <summary>Sum of the entries' counts; read
        /// <see cref="DragEntry.stack"/> for "what was in the stack".</summary>
        public int totalCount
        {
            get
            {
                // Sums the entries' counts under the current amount; with Half, stacks of 3 and 5
                // give 2 + 3 = 5.
                int total = 0;
                foreach (var entry in m_Entries)
                {
                    total += entry.count;
                }
                return total;
            }
        }

        internal void SetPrimary(DragSource grabbed)
        {
            // When the grabbed source is not among the entries, this stays null and primary falls
            // back to the first entry.
            m_Primary = m_Entries.Find(entry => entry.source == grabbed);
        }
    }
}
