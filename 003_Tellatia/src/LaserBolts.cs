using System.Collections.Generic;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The visible shots: hitscan has no projectile of its own, so a LineRenderer travels
    /// from muzzle to hit point at `BoltSpeed`, and a burst of sparks pops where it lands.
    ///
    /// Client-only and purely visual — the damage is already decided by now (the puppet
    /// waits for the verdict before firing this, precisely so the bolt lands where the
    /// damage lands; doc/COMBAT.md "What movement honesty prevents"). Supplementary
    /// (client-only) in the RPC policy sense (doc/RPCS.md): a missing bolt changes
    /// nothing about the match.
    /// </summary>
    public sealed class LaserBolts
    {
        /// <summary>How fast a bolt travels. A rifle, not a torpedo — fast, but slow enough to read.</summary>
        // Fast: the puppet only fires once the verdict is in (PlayerVisuals.OnClaim), so
        // travel time is pure added latency on every hit. 90 was chosen for readability,
        // but a 32 m shot then read as ~350 ms late — nearly the worst case in the CT-3
        // cross-worker playtest. A rifle round should look instant anyway.
        public float BoltSpeed = 160f;
        /// <summary>
        /// The bolt is drawn as a tube of this length. It also delays retirement by BoltLength /
        /// BoltSpeed after arrival.
        /// </summary>
        public float BoltLength = 3f;
        public float HeadWidth = 0.12f;

        /// <summary>
        /// Fired at the "impact", for the puppet's trail tracer. The hit FEEDBACK
        /// (ClientFx.HitOn) is deliberately NOT here — on a kill the fx must
        /// appear the instant the target falls, not half a second later.
        /// </summary>
        public event System.Action<Vector3, Vector3, bool, Color> Arrived; // point, normal, hit, shot colour

        public float SparkSeconds = 0.14f;
        public int SparkCount = 6;
        /// <summary>
        /// Components above 1 are HDR values, so the line can glow under bloom.
        /// </summary>
        public static readonly Color OwnColor = new Color(0.45f, 1.6f, 2.2f);
        public static readonly Color EnemyColor = new Color(2.2f, 0.6f, 0.25f);
        public static readonly Color SparkColor = new Color(2.5f, 2.2f, 1.4f);

        private sealed class Bolt
        {
            public LineRenderer Line;
            public Vector3 From, To;
            public float Distance;
            public float StartTime;
            public bool Hit;
            public bool Arrived;
            public Color Color;
        }

        private sealed class Spark
        {
            public LineRenderer Line;
            public Vector3 Origin, Dir;
            public float StartTime;
        }

        // Parented under the level: the bolt is in world space, and a player's own root
        // (which every PlayerController is) would otherwise nest inside their body.
        private readonly Transform _parent;
        private readonly Material _material;
        private readonly List<Bolt> _bolts = new List<Bolt>();
        private readonly List<Spark> _sparks = new List<Spark>();
        private readonly Stack<LineRenderer> _pool = new Stack<LineRenderer>();

        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // Bolts taper from a thin tail to a full-width head; sparks thin out toward their tip.
        private static readonly AnimationCurve BoltWidth = new AnimationCurve(
            new Keyframe(0f, 0.15f),
            new Keyframe(0.7f, 0.6f),
            new Keyframe(1f, 1f));
        private static readonly AnimationCurve SparkWidth = new AnimationCurve(
            new Keyframe(0f, 1f),
            new Keyframe(1f, 0f));

        public LaserBolts(Transform parent, Material material)
        {
            _parent = parent;
            _material = material;
        }

        /// <summary>Launch one. `from`→`to` is the SHOT's own geometry (muzzle → hit point, or
        /// muzzle → max range on a miss) and decides how long it flies; `hit` only changes what it
        /// LOOKS like when it lands — a hit throws a couple more sparks, tinted toward the shot
        /// colour. A miss keeps its full-range endpoint.</summary>
        public void Fire(Vector3 from, Vector3 to, bool hit, bool ownShot)
        {
            LineRenderer line = Rent();
            line.name = "Bolt";
            line.widthMultiplier = HeadWidth;
            line.widthCurve = BoltWidth;

            var bolt = new Bolt
            {
                Line = line,
                From = from,
                To = to,
                Distance = Vector3.Distance(from, to),
                StartTime = Time.time,
                Hit = hit,
                Color = ownShot ? OwnColor : EnemyColor,
            };
            Tint(line, bolt.Color);
            // Placing the bolt at 0 stops a pooled line from showing its previous positions for a
            // frame.
            Place(bolt, 0f);
            _bolts.Add(bolt);
        }

        /// <summary>Call once a frame. Moves bolts, turns arrivals into sparks, recycles what's done.</summary>
        public void Update()
        {
            float now = Time.time;

            // The loop runs in reverse so RemoveAt doesn't skip the next element.
            for (int i = _bolts.Count - 1; i >= 0; i--)
            {
                Bolt b = _bolts[i];
                // At 160 m/s, a 32 m shot arrives after 0.2 s and is retired at 35 m, about 0.22
                // s.
                float traveled = (now - b.StartTime) * BoltSpeed;

                if (!b.Arrived && traveled >= b.Distance)
                {
                    b.Arrived = true;
                    Impact(b);
                }

                // The whole tube has to clear the target before the bolt is retired, or
                // it would shrink into the surface instead of disappearing.
                if (traveled - BoltLength >= b.Distance)
                {
                    Return(b.Line);
                    _bolts.RemoveAt(i);
                }
                else
                {
                    Place(b, traveled);
                }
            }

            for (int i = _sparks.Count - 1; i >= 0; i--)
            {
                Spark s = _sparks[i];
                float t = (now - s.StartTime) / SparkSeconds;
                if (t >= 1f)
                {
                    Return(s.Line);
                    _sparks.RemoveAt(i);
                    continue;
                }

                // The spark eases out to 0.45 m. Its tail trails at 40% of the head, so it reads
                // as a short streak while its width fades to zero.
                float r = Mathf.Sin(t * Mathf.PI * 0.5f) * 0.45f;
                s.Line.SetPosition(0, s.Origin + s.Dir * (r * 0.4f));
                s.Line.SetPosition(1, s.Origin + s.Dir * r);
                s.Line.widthMultiplier = 0.05f * (1f - t);
            }
        }

        /// <summary>Drop everything in flight — for a world being torn down.</summary>
        public void Clear()
        {
            foreach (Bolt b in _bolts)
                Return(b.Line);
            foreach (Spark s in _sparks)
                Return(s.Line);
            _bolts.Clear();
            _sparks.Clear();
        }

        // --------------------------------------------------------------------

        /// <summary>Head at `head` distance along, tail `BoltLength` behind it.</summary>
        private void Place(Bolt b, float head)
        {
            float far = Mathf.Min(head, b.Distance);
            float near = Mathf.Clamp(head - BoltLength, 0f, b.Distance);
            // For a zero-length shot this falls back to forward, so positions stay finite.
            Vector3 dir = b.Distance > 0.0001f ? (b.To - b.From) / b.Distance : Vector3.forward;
            b.Line.SetPosition(0, b.From + dir * near);
            // A 5 cm minimum length keeps the line from collapsing to a point at launch.
            b.Line.SetPosition(1, b.From + dir * Mathf.Max(far, near + 0.05f));
        }

        private void Impact(Bolt b)
        {
            // The spark normal points back toward the muzzle, not along a surface normal.
            Vector3 normal = (b.From - b.To).normalized;
            Arrived?.Invoke(b.To, normal, b.Hit, b.Color);

            Color c = b.Hit ? Color.Lerp(b.Color, SparkColor, 0.5f) : SparkColor;
            int n = b.Hit ? SparkCount + 2 : SparkCount;
            for (int i = 0; i < n; i++)
            {
                LineRenderer line = Rent();
                line.name = "Spark";
                line.widthCurve = SparkWidth;
                line.widthMultiplier = 0.05f;
                Tint(line, c);
                // The 0.9 scatter spreads sparks widely around the back-facing normal. Normalising
                // keeps every spark the same length.
                Vector3 dir = (normal + Random.insideUnitSphere * 0.9f).normalized;
                line.SetPosition(0, b.To);
                line.SetPosition(1, b.To);
                _sparks.Add(new Spark { Line = line, Origin = b.To, Dir = dir, StartTime = Time.time });
            }
        }

        // Colour comes from the material's _BaseColor (the HDR glow term) and _Color (tint);
        // set both per line so bolts and sparks of different colours share one material without re-instancing.
        private void Tint(LineRenderer line, Color color)
        {
            line.GetPropertyBlock(_block);
            _block.SetColor(BaseColorId, color);
            _block.SetColor(ColorId, color);
            line.SetPropertyBlock(_block);
        }

        private LineRenderer Rent()
        {
            if (_pool.Count > 0)
            {
                LineRenderer reused = _pool.Pop();
                // A reused line keeps its old name, width and tint. Every caller sets those again
                // after renting.
                reused.gameObject.SetActive(true);
                return reused;
            }

            var go = new GameObject("Bolt");
            go.transform.SetParent(_parent, false);
            var line = go.AddComponent<LineRenderer>();
            // Positions are world coordinates, so the parent's transform doesn't move lines that
            // are already in flight.
            line.useWorldSpace = true;
            line.positionCount = 2;
            line.numCapVertices = 4;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.sharedMaterial = _material;
            return line;
        }

        private void Return(LineRenderer line)
        {
            if (line == null)
                return;
            line.gameObject.SetActive(false);
            _pool.Push(line);
        }
    }
}
