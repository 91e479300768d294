/*
 * A player's saved place: a version byte, then scope, absolute position, yaw, dead flag and ship
 * key, with the aboard fields appended only when the ship key is non-empty. Write produces those
 * bytes, and Read parses them back from versions 1 or 2, returning null rather than a partial
 * place. FromRecord pulls the PlayerController section out of a persisted record's state and
 * passes it to Read. ToBytes wraps Write for callers that need a plain array.
 */
using System;
using Nebula;
using UnityEngine;

namespace Tellatia
{
    public sealed class ResumePlace
    {
        public const byte FormatVersion = 2;
        /// <summary>The scope the place was saved in.</summary>
        public string Scope = "";
        public Vector3 Absolute;
        public float Yaw;
        public bool Dead;

        /// <summary>Non-empty means the player was aboard a ship.</summary>
        public string ShipKey = "";
        public Vector3 ShipAbsolute;
        public Quaternion ShipRotation = Quaternion.identity;
        public Vector3 LocalPosition;
        public float LocalYaw;
        public bool Seated;
        public bool InWarp;

        public bool IsAboard => !string.IsNullOrEmpty(ShipKey);

        // ------------------------------------------------------------
        // The record's bytes

        /// <summary>
        /// Writes the place; the aboard fields follow only when there is
        /// a ship.
        /// </summary>
        public void Write(NetworkWriter writer)
        {
            writer.WriteByte(FormatVersion);
            writer.WriteString(Scope ?? "");
            writer.WriteVector3(Absolute);
            writer.WriteFloat(Yaw);
            writer.WriteBool(Dead);
            writer.WriteString(ShipKey ?? "");
            // Read applies the same test to the ship key it has just read, so writer and reader
            // stay aligned: an on-foot record ends here.
            if (!IsAboard) return;

            writer.WriteBool(Seated);
            writer.WriteVector3(ShipAbsolute);
            writer.WriteQuaternion(ShipRotation);
            writer.WriteVector3(LocalPosition);
            writer.WriteFloat(LocalYaw);
            writer.WriteBool(InWarp);
        }

        public static ResumePlace Read(NetworkReader reader)
        {
            if (reader == null || reader.Remaining == 0) return null;
            try
            {
                byte version = reader.ReadByte();
                // Version 1 is still accepted; it lacks only the trailing InWarp flag, which is
                // read below only for version 2 and otherwise stays false.
                if (version != FormatVersion && version != 1) return null;
                ResumePlace place = new ResumePlace
                {
                    Scope = reader.ReadString() ?? "",
                    Absolute = reader.ReadVector3(),
                    Yaw = reader.ReadFloat(),
                    Dead = reader.ReadBool(),
                    ShipKey = reader.ReadString() ?? ""
                };
                // On foot, the aboard fields keep their defaults, so ShipRotation stays identity
                // and Seated and InWarp stay false.
                if (!place.IsAboard) return place;
                place.Seated = reader.ReadBool();
                place.ShipAbsolute = reader.ReadVector3();
                place.ShipRotation = reader.ReadQuaternion();
                place.LocalPosition = reader.ReadVector3();
                place.LocalYaw = reader.ReadFloat();
                if (version >= 2) place.InWarp = reader.ReadBool();
                return place;
            }
            catch (Exception)
            {
                // Any exception while reading, from either the version check onward or the aboard
                // fields, yields null, so callers see a bad record the same as no record.
                return null;
            }
        }

        public static ResumePlace FromRecord(PersistedEntityRecord record)
        {
            // Null when there is no record or its state holds no PlayerController section;
            // otherwise the section's bytes go straight to Read.
            if (record == null
                || !PersistentStateCodec.TryReadBehaviourState(record.State, nameof(PlayerController), out ArraySegment<byte> bytes))
                return null;
            return Read(new NetworkReader(bytes));
        }

        public byte[] ToBytes()
        {
            NetworkWriter writer = new NetworkWriter(96);
            Write(writer);
            return writer.ToArray();
        }

        public override string ToString()
            => (Dead ? "dead " : "")
            + (IsAboard
                ? (Seated ? "seated" : "standing") + " aboard" + (InWarp ? " in warp" : "") + " " + ShipKey + " (ship at " + ResumeRules.Format(ShipAbsolute) + ") in '" + Scope + "'"
                : "on foot at " + ResumeRules.Format(Absolute) + " in '" + Scope + "'");
    }
}
