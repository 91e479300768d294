/*
 * The outcome of deciding where a returning player resumes: in town, at a spot on foot, or aboard
 * a ship. ResumePlan carries the kind with scope, absolute position, yaw, ship key, ship-local
 * position and yaw, plus a reason; the constructor turns null strings into empty ones.
 */
using UnityEngine;

namespace Tellatia
{
    public enum ResumeKind : byte
    {
        Town,
        Spot,
        Aboard
    }

    public readonly struct ResumePlan
    {
        /// <summary>
        /// A town plan carries only its reason; scope and ship key are empty and every position and
        /// yaw is zero.
        /// </summary>
        public static ResumePlan Town(string reason) => new ResumePlan(ResumeKind.Town, "", default, 0f, "", default, 0f, reason);

        public readonly ResumeKind Kind;
        public readonly string Scope;
        public readonly Vector3 Absolute;
        public readonly float Yaw;
        public readonly string ShipKey;
        public readonly Vector3 LocalPosition;
        public readonly float LocalYaw;
        public readonly string Reason;

        public ResumePlan(ResumeKind kind, string scope, Vector3 absolute, float yaw, string shipKey, Vector3 localPosition, float localYaw, string reason)
        {
            Kind = kind;
            Scope = scope ?? "";
            Absolute = absolute;
            Yaw = yaw;
            ShipKey = shipKey ?? "";
            LocalPosition = localPosition;
            LocalYaw = localYaw;
            Reason = reason ?? "";
        }

        public bool IsTown => Kind == ResumeKind.Town;

        /// <summary>
        /// Town plans print their reason, while spot and aboard plans print scope and absolute
        /// position.
        /// </summary>
        public override string ToString()
            => Kind == ResumeKind.Spot ? "on foot at " + ResumeRules.Format(Absolute) + " in '" + Scope + "'"
             : Kind == ResumeKind.Aboard ? "aboard " + ShipKey + " at " + ResumeRules.Format(Absolute) + " in '" + Scope + "'"
             : "in town (" + Reason + ")";
    }
}
