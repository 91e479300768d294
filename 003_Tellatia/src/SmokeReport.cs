using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The smoke run's report — every step it reached, in the order it expects them, its duration,
    /// and one combined verdict — and the pure helpers its checks use (no Unity runtime, no scene:
    /// the same home as <see cref="ResumeRules"/>).
    /// </summary>
    /// <remarks>
    /// <b>Contract.</b> The runner logs one line per step — <c>[smoke] PASS &lt;step&gt;</c> or
    /// <c>[smoke] FAIL &lt;step&gt;</c> — and one <c>[smoke] RESULT</c> line for the verdict. The
    /// result is PASS only when every declared step reports PASS, in order, and nothing failed: an
    /// incomplete run is a FAIL.
    /// </remarks>
    public sealed class SmokeReport
    {
        /// <summary>Prefix of every line the report writes: PASS/FAIL per step, and one RESULT line for
        /// the whole run.</summary>
        public const string Tag = "[smoke]";

        public struct Entry
        {
            public string Step;
            public bool Passed;
            /// <summary>Empty for a clean PASS; what failed for a FAIL; context otherwise.</summary>
            public string Detail;
            public float Seconds;
        }

        /// <summary>StarhopperInterior: the bounds of the small ship's interior, in its own frame.</summary>
        public static readonly Bounds StarhopperInterior = new Bounds(new Vector3(0f, -0.5f, 3.1f), new Vector3(3.2f, 2.2f, 12.6f));

        /// <summary>MinervaInterior: the bounds of the large ship's interior, in its own frame.</summary>
        public static readonly Bounds MinervaInterior = new Bounds(new Vector3(0f, 0.52f, 3.47f), new Vector3(25.6f, 8.82f, 40.73f));

        /// <summary>Every step a smoke run reports, in the runner's declared order. The order is the
        /// contract: <see cref="AllPassed"/> compares against it verbatim.</summary>
        public static readonly string[] Steps = { "in-town", "ship-spawned", "walk-aboard", "sit", "cross-seam", "land", "stand-up" };

        /// <summary>The declared steps; <see cref="Steps"/> unless a caller passes its own list.</summary>
        private readonly string[] _steps;

        /// <summary>
        /// A null list falls back to the shared default Steps array, which is not copied.
        /// </summary>
        public SmokeReport(string[] steps = null) { _steps = steps ?? Steps; }

        private readonly List<Entry> _entries = new List<Entry>();
        public IReadOnlyList<Entry> Entries => _entries;

        public string Pass(string step, float seconds, string detail = null)
        {
            // A PASS does not clear an earlier failure; Failed is set only by Fail and stays set.
            _entries.Add(new Entry { Step = step, Passed = true, Detail = detail, Seconds = seconds });
            var line = Tag + " PASS " + step + " (" + Format(seconds) + " s)";
            return string.IsNullOrEmpty(detail) ? line : line + " " + detail;
        }

        public string Fail(string step, string why)
        {
            // A failed entry keeps Seconds at 0.
            _entries.Add(new Entry { Step = step, Passed = false, Detail = why });
            Failed = true;
            return Tag + " FAIL " + step + ": " + why;
        }

        public bool Failed { get; private set; }

        /// <summary>PASS only when nothing failed and every declared step is present, passing, and in
        /// order — a run that ran out of time is not a pass.</summary>
        public bool AllPassed
        {
            get
            {
                // The count must match exactly, so an extra step or a repeated one fails just as a
                // missing one does.
                if (Failed || _entries.Count != _steps.Length) return false;
                for (var i = 0; i < _steps.Length; i++)
                    if (!_entries[i].Passed || _entries[i].Step != _steps[i]) return false;
                return true;
            }
        }

        /// <summary>The one exit line: <c>[smoke] RESULT PASS</c> or <c>[smoke] RESULT FAIL</c>.</summary>
        public string Result() => Tag + " RESULT " + (AllPassed ? "PASS" : "FAIL");

        /// <summary>One decimal place, culture-invariant: the log is compared as text, so it cannot
        /// ride the console culture (<c>1,2</c> under de-DE).</summary>
        private static string Format(float seconds)
            => seconds.ToString("0.0", CultureInfo.InvariantCulture);

        /// <summary>Yaw in degrees that puts the flat heading from <paramref name="from"/> to
        /// <paramref name="to"/> exactly along the yaw-only forward vector —
        /// <c>(sin yaw, 0, cos yaw)</c>: a clockwise compass degree, north (+z) zero.</summary>
        public static float YawTowards(Vector3 from, Vector3 to)
        {
            var direction = to - from;
            // Atan2(x, z) rather than (z, x) makes +z zero and +x 90; for example, (1, 0, 1) gives
            // 45. Height is ignored.
            return Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        }

        /// <summary>The horizontal separation of two points, judged in plan, not through altitude.</summary>
        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }
    }
}
