using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>
    /// Parallax: the HUD clusters trail head turns, so turning gets a sense of speed.
    ///
    /// The distance comes from "--hv-helmet-sway" and the smoothing from
    /// "--hv-dur-helmet-sway"; the sway is clamped to the distance, and nothing
    /// moves under reduced motion.
    /// </summary>
    public sealed class HelmetSway
    {
        // Degrees per second of look rate that swing the clusters the full distance.
        public const float FullRateDegrees = 240f;
        const string TokenDistance = "--hv-helmet-sway";
        const string TokenSmoothing = "--hv-dur-helmet-sway";

        readonly List<VisualElement> _clusters = new List<VisualElement>();
        VisualElement _root;
        Quaternion _last;
        bool _hasLast;
        Vector2 _offset;      // CSS px, continuous
        Vector2 _applied;     // the last value handed to style
        float _distance, _smoothing;

        public Vector2 Offset => _offset;

        public void Bind(VisualElement root)
        {
            // Rebinding drops the old clusters and the previous rotation, so the first frame after
            // a bind produces no sway.
            _root = root;
            _clusters.Clear();
            root.Query(null, "hv-hud__left").ForEach(Add);
            root.Query(null, "hv-hud__right").ForEach(Add);
            root.Query(null, "hv-hud__hints").ForEach(Add);
            root.Query(null, "hv-hud__top").ForEach(Add);
            _hasLast = false;
            _offset = _applied = Vector2.zero;
            _distance = _smoothing = 0f;
        }

        void Add(VisualElement e)
        {
            // These clusters move often: the drift is a transform, not a repaint.
            e.usageHints |= UsageHints.DynamicTransform;
            _clusters.Add(e);
        }

        // view: the head whose turns drive the sway. still: hold the HUD in place.
        public void Update(Transform view, bool still)
        {
            if (_root == null || _clusters.Count == 0) return;

            // Tokens are read lazily and read again while the distance is still 0. Defaults of 6px
            // and 0.14s apply when a token is missing.
            if (_distance <= 0f)
            {
                _distance = MotionTokens.Number(_root, TokenDistance);
                _smoothing = MotionTokens.Seconds(_root, TokenSmoothing);
                if (_distance <= 0f) _distance = 6f;
                if (_smoothing <= 0f) _smoothing = 0.14f;
            }

            float dt = Time.unscaledDeltaTime;
            var target = Vector2.zero;
            if (!still && view != null && dt > 0f && !UIMotion.IsReduced(_root) && _hasLast)
            {
                var d = Quaternion.Inverse(_last) * view.rotation;
                var e = d.eulerAngles;
                // Rotation change since last frame as a rate in degrees per second. DeltaAngle
                // maps 350° to -10° so small left turns are not read as large right ones.
                float yaw = Mathf.DeltaAngle(0f, e.y) / dt;
                float pitch = Mathf.DeltaAngle(0f, e.x) / dt;

                // Turn right, the HUD slides left.
                target = new Vector2(-yaw, pitch) * (_distance / FullRateDegrees);
                target = Vector2.ClampMagnitude(target, _distance);
            }
            // With no view the stored rotation is dropped, so a returning view does not show a
            // jump as a rate.
            _hasLast = view != null;
            if (view != null) _last = view.rotation;

            // Frame-rate-independent smoothing: at dt 1/60s and 0.14s, k ≈ 0.11 of the remaining
            // gap is closed per frame.
            float k = dt > 0f ? 1f - Mathf.Exp(-dt / _smoothing) : 1f;
            _offset = Vector2.Lerp(_offset, target, k);
            // Snaps to zero under 0.05px once the target is at rest, so the lerp does not creep
            // forever.
            if (_offset.sqrMagnitude < 0.0025f && target == Vector2.zero) _offset = Vector2.zero;

            // Whole pixels: the clusters carry text, a 0.6px block shimmers on
            // every glyph.
            var applied = new Vector2(Mathf.Round(_offset.x), Mathf.Round(_offset.y));
            // The style is written only when the rounded value changes, which avoids restyling
            // every frame.
            if (applied == _applied) return;
            _applied = applied;
            var translate = new Translate(applied.x, applied.y);
            foreach (var c in _clusters) c.style.translate = translate;
        }
    }
}
