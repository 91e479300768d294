using UnityEngine;

namespace Tellatia.UI
{
    /// <summary>
    /// A looping sound's handle (the hold buildup). The owner must call
    /// :cs:`Tellatia.UI.UISoundLoop.Stop` - or <see cref="FadeOut"/> - when the
    /// state ends, because a forgotten loop keeps sounding.
    ///
    /// Continuously retunable: <see cref="SetPitch"/> is the lightweight progress
    /// feedback, applied as the hold fills rather than as events.
    /// </summary>
    public sealed class UISoundLoop
    {
        internal AudioSource source;
        internal float baseGain;
        internal float basePitch;
        internal UISoundPlayer player;

        /// <summary>
        /// False once the loop is stopped or faded, or its voice is taken by another sound,
        /// because the handle drops its source.
        /// </summary>
        public bool isPlaying => source != null && source.isPlaying;

        /// <summary>Retunes the loop, scaled off its own base pitch.</summary>
        public void SetPitch(float scale)
        {
            if (source != null)
                source.pitch = basePitch * scale;
        }

        /// <summary>
        /// Fades out and frees the voice. Use instead of <see cref="Stop"/> when a
        /// hard cut would click - a completed hold's buildup.
        /// </summary>
        public void FadeOut(float seconds)
        {
            // The source is released even with no player, so a second Stop or FadeOut does
            // nothing.
            if (source != null && player != null)
                player.FadeOut(source, seconds);
            // Dropping the source right away makes later SetPitch calls no-ops while the fade
            // runs.
            source = null;
        }

        public void Stop() => FadeOut(0f);
    }
}
