using System;
using Nebula;
using UnityEngine;
using UnityEngine.UI;

namespace Tellatia
{
    /// <summary>
    /// What a press of the interact key would do right now: the input action,
    /// the verb and its target, or the reason the action is refused.
    /// </summary>
    public readonly struct InteractionPrompt : IEquatable<InteractionPrompt>
    {
        /// <summary>Input actions a prompt can name.</summary>
        public const string InteractAction = "Player/Interact";
        public const string StandUpAction = "Flight/StandUp";
        public const string CrewInviteAction = "Player/CrewInvite";

        /// <summary>The input action whose binding is shown with the verb.</summary>
        public readonly string Action;

        public readonly string Verb;
        public readonly string Target;

        /// <summary>Why the action is refused. Empty when it is not.</summary>
        public readonly string Refusal;

        public static readonly InteractionPrompt None = default;

        public InteractionPrompt(string action, string verb, string target = "",
                                 string refusal = "")
        {
            // Null arguments become "", so a constructed prompt never holds null.
            Action  = action ?? "";
            Verb    = verb   ?? "";
            Target  = target ?? "";
            Refusal = refusal ?? "";
        }

        /// <summary>
        /// IsNullOrEmpty is used rather than a comparison with "": None is default, so its fields
        /// are null, not empty. An action with no verb and no refusal still counts as empty.
        /// </summary>
        public bool IsEmpty   => string.IsNullOrEmpty(Verb) && string.IsNullOrEmpty(Refusal);
        public bool IsRefused => !string.IsNullOrEmpty(Refusal);

        public bool Equals(InteractionPrompt other) =>
            Action == other.Action && Verb == other.Verb &&
            Target == other.Target && Refusal == other.Refusal;
        public override bool Equals(object obj) => obj is InteractionPrompt o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(Action, Verb, Target, Refusal);
        /// <summary>
        /// A refusal wins over the verb. The target follows the verb after one space, and only when
        /// there is one.
        /// </summary>
        public override string ToString() =>
            IsEmpty ? "" : IsRefused ? Refusal : string.IsNullOrEmpty(Target) ? Verb : Verb + " " + Target;
    }
}
