using System.IO;
using System.Collections.Generic;
using System.Text;

namespace Tellatia
{
    /// <summary>
    /// A change to a roster, computed from the roster as it was. A refusal leaves the roster untouched
    /// and says why. The change names whom notices have to reach, because a kick or an ended crew has
    /// to tell people who are no longer its members.
    /// </summary>
    public sealed class CrewUpdate
    {
        /// <summary>
        /// Ok or Ended on success; any other value is a refusal that left the roster unchanged.
        /// </summary>
        public CrewChange Result;

        /// <summary>The crew is to be saved as it reads after the change.</summary>
        public bool Save;

        /// <summary>The crew is gone and its document and every member's crew link are to be cleared.</summary>
        public bool Delete;

        /// <summary>The identities of the people the change concerns.</summary>
        public readonly List<string> Notify = new List<string>();

        /// <summary>People whose crew reads empty from now, because they left, were kicked, or it ended.</summary>
        public readonly List<string> Cleared = new List<string>();

        /// <summary>The person who joined, when a join succeeded.</summary>
        public string Joined = "";

        /// <summary>
        /// Ended counts as success, because the leave or kick that ended the crew did happen.
        /// </summary>
        public bool Succeeded { get { return Result == CrewChange.Ok || Result == CrewChange.Ended; } }

        public static CrewUpdate Refused(CrewChange why)
        {
            return new CrewUpdate { Result = why };
        }
    }

    /// <summary>
    /// Who is in one crew and what order they joined in.
    ///
    /// Who leads is the member who has belonged longest: the first of the member list, not a stored
    /// name, so leadership moves on from a person who left. Kicking is the leader's.
    ///
    /// The encoded record starts with a version byte.
    /// </summary>
    public sealed class CrewRoster
    {
        /// <summary>How many people one crew holds.</summary>
        public const int MaxMembers = 4;

        /// <summary>The length of a crew's id.</summary>
        public const int IdLength = 10;

        /// <summary>
        /// Decode rejects any other first byte, so a change to the layout needs a new value here.
        /// </summary>
        private const byte Version = 1;

        /// <summary>The alphabet an identifier's letters are drawn from: lower case, with i, l, o and u left out.</summary>
        private const string IdAlphabet = "0123456789abcdefghjkmnpqrstvwxyz";

        private const char FieldSeparator = '\t';
        private const char MemberSeparator = '\n';

        /// <summary>
        /// Kept in join order, so index 0 is the leader; Decode restores that order by sorting.
        /// </summary>
        private readonly List<Member> _members = new List<Member>();

        /// <summary>Identifies the crew.</summary>
        public string Id = "";

        /// <summary>The order number to hand out to the next member.</summary>
        public int NextOrder;

        public IReadOnlyList<Member> Members { get { return _members; } }

        public int Count { get { return _members.Count; } }

        public bool IsFull { get { return _members.Count >= MaxMembers; } }

        /// <summary>Whoever has belonged longest.</summary>
        public string LeaderIdentity
        {
            get { return _members.Count > 0 ? _members[0].Identity : ""; }
        }

        public string LeaderName
        {
            get { return _members.Count > 0 ? _members[0].Name : ""; }
        }

        /// <summary>A crew at its founding: an id and its first member.</summary>
        public static CrewRoster Found(string id, string identity, string name)
        {
            var roster = new CrewRoster { Id = id ?? "" };
            // The founder takes order 0 and NextOrder becomes 1.
            roster._members.Add(new Member(identity, name, roster.NextOrder++));
            return roster;
        }

        public bool Contains(string identity)
        {
            return IndexOf(identity) >= 0;
        }

        public int IndexOf(string identity)
        {
            // Empty identity never matches, so empty entries cannot be found, added or kicked.
            if (string.IsNullOrEmpty(identity))
            {
                return -1;
            }
            for (var i = 0; i < _members.Count; i++)
            {
                if (_members[i].Identity == identity)
                {
                    return i;
                }
            }
            return -1;
        }

        public string NameOf(string identity)
        {
            var index = IndexOf(identity);
            return index >= 0 ? _members[index].Name : "";
        }

        /// <summary>Adds a player with the next number in order.</summary>
        public CrewUpdate Add(string identity, string name)
        {
            if (string.IsNullOrEmpty(identity))
            {
                return CrewUpdate.Refused(CrewChange.NotMember);
            }
            if (Contains(identity))
            {
                return CrewUpdate.Refused(CrewChange.AlreadyMember);
            }
            if (IsFull)
            {
                return CrewUpdate.Refused(CrewChange.Full);
            }
            // Notify is filled before the newcomer is added, so only the existing members hear of
            // the join.
            var update = new CrewUpdate { Result = CrewChange.Ok, Save = true, Joined = identity };
            foreach (var member in _members)
            {
                update.Notify.Add(member.Identity);
            }
            _members.Add(new Member(identity, name, NextOrder++));
            return update;
        }

        public CrewUpdate Leave(string identity)
        {
            var index = IndexOf(identity);
            if (index < 0)
            {
                return CrewUpdate.Refused(CrewChange.NotMember);
            }
            // Removing index 0 moves leadership to the next-oldest member.
            _members.RemoveAt(index);
            // The leaver is the actor, so they are left out of Notify.
            return AfterRemoval(identity, identity);
        }

        /// <summary>The leader takes a member out; only the leader may, and not themself.</summary>
        public CrewUpdate Kick(string by, string target)
        {
            if (!Contains(by))
            {
                return CrewUpdate.Refused(CrewChange.NotMember);
            }
            // Checked before the self-kick test, so a non-leader kicking themself gets NotLeader.
            if (LeaderIdentity != by)
            {
                return CrewUpdate.Refused(CrewChange.NotLeader);
            }
            if (by == target)
            {
                return CrewUpdate.Refused(CrewChange.CannotKickSelf);
            }
            var index = IndexOf(target);
            if (index < 0)
            {
                return CrewUpdate.Refused(CrewChange.NotMember);
            }
            _members.RemoveAt(index);
            var update = AfterRemoval(target, by);
            // The kicked member is already gone from the list, so they are added to Notify here to
            // hear of it.
            if (!update.Notify.Contains(target))
            {
                update.Notify.Add(target);
            }
            return update;
        }

        /// <summary>The roster after someone has gone: it ends when one member or none is left.</summary>
        private CrewUpdate AfterRemoval(string removed, string actor)
        {
            var update = new CrewUpdate { Result = CrewChange.Ok, Save = true };
            update.Cleared.Add(removed);
            foreach (var member in _members)
            {
                // The actor already knows, so they are skipped. Anyone else left is told.
                if (member.Identity != actor)
                {
                    update.Notify.Add(member.Identity);
                }
            }
            // A crew of two that loses one ends. The last member is cleared too, and the document
            // is deleted rather than saved.
            if (_members.Count <= 1)
            {
                update.Result = CrewChange.Ended;
                update.Save = false;
                update.Delete = true;
                foreach (var member in _members)
                {
                    update.Cleared.Add(member.Identity);
                }
            }
            return update;
        }

        /// <summary>Ends the crew when it has nobody else in it, so a person is never a crew of one.</summary>
        public CrewUpdate EndIfAlone(string identity)
        {
            if (!Contains(identity))
            {
                return CrewUpdate.Refused(CrewChange.NotMember);
            }
            // Refused with AlreadyMember when others remain.
            if (_members.Count > 1)
            {
                return CrewUpdate.Refused(CrewChange.AlreadyMember);
            }
            _members.Clear();
            var update = new CrewUpdate { Result = CrewChange.Ended, Delete = true };
            update.Cleared.Add(identity);
            return update;
        }

        /// <summary>Updates a member's stored name where it differs; the order number stays.</summary>
        public bool Rename(string identity, string name)
        {
            var index = IndexOf(identity);
            if (index < 0 || _members[index].Name == (name ?? ""))
            {
                return false;
            }
            // Member is readonly, so it is replaced in place, keeping its index and therefore
            // leadership.
            _members[index] = new Member(identity, name, _members[index].Order);
            return true;
        }

        /// <summary>A fresh identifier, random rather than a counter.</summary>
        public static string NewId(System.Random random = null)
        {
            // Seeded from a Guid hash so that ids made in quick succession do not share a
            // time-based seed. This is not cryptographic randomness.
            var source = random ?? new System.Random(System.Guid.NewGuid().GetHashCode());
            var characters = new char[IdLength];
            for (var i = 0; i < characters.Length; i++)
            {
                // 32 letters over 10 places give 32^10, about 1.1e15, possible ids. Uniqueness is
                // not checked here.
                characters[i] = IdAlphabet[source.Next(IdAlphabet.Length)];
            }
            return new string(characters);
        }

        public byte[] Encode()
        {
            using (var stream = new MemoryStream())
            {
                // leaveOpen is true so the writer's disposal flushes without closing the stream
                // that ToArray reads next.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Version);
                    writer.Write(Id ?? "");
                    writer.Write(NextOrder);
                    // The count is written as one byte; with MaxMembers of 4 it never wraps.
                    writer.Write((byte)_members.Count);
                    foreach (var member in _members)
                    {
                        writer.Write(member.Identity);
                        writer.Write(member.Name);
                        writer.Write(member.Order);
                    }
                }
                return stream.ToArray();
            }
        }

        /// <summary>Null when the bytes do not read as a roster, so a torn write is a missing crew rather than a garbled one.</summary>
        public static CrewRoster Decode(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }
            try
            {
                using (var stream = new MemoryStream(bytes, false))
                using (var reader = new BinaryReader(stream, Encoding.UTF8))
                {
                    if (reader.ReadByte() != Version)
                    {
                        return null;
                    }
                    // Field order has to match Encode exactly: version, id, NextOrder, count, then
                    // identity, name and order per member.
                    var roster = new CrewRoster { Id = reader.ReadString(), NextOrder = reader.ReadInt32() };
                    var count = reader.ReadByte();
                    for (var i = 0; i < count; i++)
                    {
                        roster._members.Add(new Member(reader.ReadString(), reader.ReadString(), reader.ReadInt32()));
                    }
                    // Sorting by Order restores join order, and so leadership, whatever order the
                    // bytes held. List.Sort is unstable, so equal orders may swap.
                    roster._members.Sort((a, b) => a.Order.CompareTo(b.Order));
                    return roster;
                }
            }
            catch (EndOfStreamException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        /// <summary>The members as text, one per line, identity and name split by a tab, leader first.</summary>
        public string Summary()
        {
            var builder = new StringBuilder();
            for (var i = 0; i < _members.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(MemberSeparator);
                }
                // Clean stops a tab or newline inside a name from breaking the line and field
                // split that ParseSummary relies on.
                builder.Append(Clean(_members[i].Identity)).Append(FieldSeparator).Append(Clean(_members[i].Name));
            }
            return builder.ToString();
        }

        /// <summary>Reads a summary back into a list, the first member marked as leader, and returns how many were read.</summary>
        public static int ParseSummary(string summary, List<SummaryMember> into)
        {
            into.Clear();
            if (string.IsNullOrEmpty(summary))
            {
                return 0;
            }
            foreach (var line in summary.Split(MemberSeparator))
            {
                // Skipping empty lines lets a trailing newline or a doubled separator through
                // without adding a blank member.
                if (line.Length == 0)
                {
                    continue;
                }
                var split = line.IndexOf(FieldSeparator);
                // A line with no tab is read as an identity with an empty name.
                var identity = split >= 0 ? line.Substring(0, split) : line;
                var name = split >= 0 ? line.Substring(split + 1) : "";
                // Leader is whoever is parsed first, matching Summary's leader-first order.
                into.Add(new SummaryMember(identity, name, into.Count == 0));
            }
            return into.Count;
        }

        private static string Clean(string text)
        {
            // Carriage returns are blanked as well, so text split on lines elsewhere stays one
            // line.
            return (text ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        }

        public override string ToString()
        {
            var names = new List<string>();
            foreach (var member in _members)
            {
                names.Add(member.Name);
            }
            return "crew " + Id + " [" + string.Join(", ", names) + "], leader " + LeaderName;
        }

        /// <summary>One member of a crew: their identity, their name, and the order they joined in.</summary>
        public readonly struct Member
        {
            public readonly string Identity;
            public readonly string Name;
            public readonly int Order;

            public Member(string identity, string name, int order)
            {
                Identity = identity ?? "";
                Name = name ?? "";
                Order = order;
            }

            public override string ToString()
            {
                return $"{Name} ({Identity}, #{Order})";
            }
        }

        /// <summary>One member as read from a summary.</summary>
        public readonly struct SummaryMember
        {
            public readonly string Identity;
            public readonly string Name;
            public readonly bool IsLeader;

            public SummaryMember(string identity, string name, bool isLeader)
            {
                Identity = identity;
                Name = name;
                IsLeader = isLeader;
            }
        }
    }
}
