/*
 * Plain mutable bag of HUD values with no logic of its own: attitude, flight-path marker, speed
 * and throttle, altitude readout, flank lines, warning and bottom text, a key prompt with
 * progress, and warp status with its cancel prompt. Field initializers supply the defaults used
 * when a state sets nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Tellatia.UI
{
    /// <summary>
    /// The HUD's whole view state - one object per designed state.
    /// </summary>
    public sealed class HoloHudState
    {
        public float Heading;
        public float Pitch;
        public float Roll;
        public bool FpmVisible;
        public Vector2 Fpm;
        public float Focal = 1800f;
        public float Speed;
        public float SpeedMax = 60f;
        public float Throttle;
        public string AltCaption = "AGL";
        public string AltValue = "0";
        public string AltUnit = "m";
        public string VerticalSpeed = "";
        public float AltFraction;
        /// <summary>
        /// The flank lists are readonly references, so callers fill and clear them in place rather
        /// than replacing them.
        /// </summary>
        public readonly List<string> LeftFlank = new List<string>();
        public readonly List<string> RightFlank = new List<string>();
        public string Warning = "";
        public string BottomPrimary = "";
        public string BottomSecondary = "";
        public bool PromptShown;
        public string PromptKey = "B";
        public string PromptLabel = "";
        public float PromptProgress;
        public HoloWarp Warp;
        public float WarpProgress;
        public string WarpState = "";
        public string WarpDestination = "";
        public string WarpTime = "";
        public string WarpDetail = "";
        public int WarpSeconds;
        public bool WarpCancel;
        public string CancelKey = "B";
        public string CancelLabel = "Cancel";
    }
}
