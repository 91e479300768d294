using System;
using System.Text;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The persisted shapes that crews and crew membership are saved as, and the record wrapper around them: a crew's roster, and a
    /// player's link to the crew they founded.
    /// </summary>
    public static class CrewDocs
    {
        /// <summary>The scope marking a record as a crew document rather than the world's simulated entities.</summary>
        public const string DocScopeKey = "tellatia:doc";

        /// <summary>The format epoch carried with each record.</summary>
        public const uint DocEpoch = 1;

        /// <summary>The key prefix of a crew's roster, which is the whole of what a crew document holds.</summary>
        public const string CrewPrefix = "crew:";

        /// <summary>The key prefix of a player's link to the crew they founded.</summary>
        public const string OwnerCrewPrefix = "ownerCrew:";

        /// <summary>The document key of a crew, or empty when it has none.</summary>
        public static string CrewKey(string crewId)
        {
            return string.IsNullOrEmpty(crewId) ? "" : CrewPrefix + crewId;
        }

        /// <summary>The document key naming the crew a person founded, or empty when they have none.</summary>
        public static string OwnerCrewKey(string ownerIdentity)
        {
            return string.IsNullOrEmpty(ownerIdentity) ? "" : OwnerCrewPrefix + ownerIdentity;
        }

        /// <summary>The name documents are kept under for a person, with a leading "name:" dropped from the identity.</summary>
        public static string PlayerKey(string identity)
        {
            if (string.IsNullOrEmpty(identity))
            {
                return "";
            }
            // With the prefix dropped, "name:Ana" and "Ana" share the key "player:Ana".
            return "player:" + (identity.StartsWith("name:", StringComparison.Ordinal) ? identity.Substring("name:".Length) : identity);
        }

        /// <summary>Wraps document bytes in the persisted-record shape. Documents have no prefab or place, so those fields hold
        /// empty values.</summary>
        public static PersistedEntityRecord Record(string key, byte[] payload)
        {
            // 65535 stands for no prefab; IsDoc keys off ScopeKey, not this value.
            return new PersistedEntityRecord
            {
                Key = key,
                PrefabId = 65535,
                PrefabName = "",
                SceneId = 0,
                ScopeKey = DocScopeKey,
                ContainerId = "",
                CarrierKey = "",
                LocalPosition = Vector3.zero,
                LocalRotation = Quaternion.identity,
                Velocity = Vector3.zero,
                Epoch = DocEpoch,
                ServerDriven = false,
                Owned = false,
                Name = key,
                State = payload ?? Array.Empty<byte>()
            };
        }

        /// <summary>True when a record is one of these documents rather than the world's simulated entities.</summary>
        public static bool IsDoc(PersistedEntityRecord record)
        {
            return record != null && record.ScopeKey == DocScopeKey;
        }

        /// <summary>Wraps crew roster bytes in the persisted-record shape.</summary>
        public static PersistedEntityRecord RosterRecord(CrewRoster roster)
        {
            // A roster with an empty id gets an empty key.
            return Record(CrewKey(roster.Id), roster.Encode());
        }

        /// <summary>The roster in a document, or null when the record holds nothing readable.</summary>
        public static CrewRoster ReadRoster(PersistedEntityRecord record)
        {
            return IsDoc(record) ? CrewRoster.Decode(record.State) : null;
        }

        /// <summary>Wraps a player's link to the crew they founded in the persisted-record shape: the link holds the crew's id.</summary>
        public static PersistedEntityRecord OwnerCrewRecord(string ownerIdentity, string crewId)
        {
            // A null crew id is stored as zero bytes, which ReadOwnerCrew returns as empty.
            return Record(OwnerCrewKey(ownerIdentity), Encoding.UTF8.GetBytes(crewId ?? ""));
        }

        /// <summary>The crew a record links its owner to, or empty when it links nobody.</summary>
        public static string ReadOwnerCrew(PersistedEntityRecord record)
        {
            if (!IsDoc(record) || record.State == null)
            {
                return "";
            }
            return Encoding.UTF8.GetString(record.State);
        }
    }
}
