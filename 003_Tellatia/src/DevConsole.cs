using System.Collections.Generic;
using Tellatia.UI;
using Nebula;
using QFSW.QC;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace Tellatia
{
    /// <summary>
    /// An in-game developer console, a QuantumConsole (github.com/QFSW/QC): toggled by a key, it shows log
    /// output and runs commands. It is built on the client only.
    /// </summary>
    public sealed class DevConsole : MonoBehaviour
    {
        [Tooltip("The Quantum Console prefab to instantiate (the SRP variant for URP).")]
        public QuantumConsole ConsolePrefab;
        [Tooltip("Key bindings for the console; empty = the prefab's own config.")]
        public QuantumKeyConfig KeyConfig;

        private QuantumConsole _console;
        private NebulaClient _client;

        /// <summary>The live console, if one is running.</summary>
        public static DevConsole Instance { get; private set; }
        /// <summary>Whether the console is on screen.</summary>
        public static bool IsOpen =>
            Instance != null && Instance._console != null && Instance._console.IsActive;

        /// <summary>The underlying console.</summary>
        public QuantumConsole Console => _console;

        private void Awake()
        {
            // Server and headless builds have no console UI.
            if (!NebulaRuntime.IsClient)
                enabled = false;
            else
                Instance = this;
        }

        private void Start()
        {
            if (!NebulaRuntime.IsClient)
                return;
            _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;
            if (ConsolePrefab == null)
            {
                NebulaLog.Warn("DevConsole: no console prefab assigned; the in-game console is unavailable");
                return;
            }
            EnsureEventSystem();
            // The console is parented under this object, so destroying the DevConsole destroys the
            // console with it.
            _console = Instantiate(ConsolePrefab, transform);
            _console.name = "Quantum Console";
            if (KeyConfig != null) _console.KeyConfig = KeyConfig;
            // Free the cursor while the console is open; lock it again for the player when it closes.
            _console.OnActivate += OnConsoleOpened;
            _console.OnDeactivate += OnConsoleClosed;
            // Starts hidden; closing it here also runs OnConsoleClosed, which locks the cursor for
            // a player already in the world.
            _console.Deactivate();
        }

        /// <summary>
        /// Unhooks the handlers so a console outliving this component never calls back into it;
        /// Instance is only cleared when it still points here, so a newer console is not wiped out.
        /// </summary>
        private void OnDestroy()
        {
            if (_console != null)
            {
                _console.OnActivate -= OnConsoleOpened;
                _console.OnDeactivate -= OnConsoleClosed;
            }
            if (Instance == this) Instance = null;
        }

        /// <summary>Prints a line to the console's log (plainly when it isn't running yet).</summary>
        public static void Print(string text)
        {
            // Before Start has built the console, or on a server build, text goes to the Unity log
            // so nothing is lost.
            var c = Instance != null ? Instance._console : null;
            if (c != null) c.LogToConsole(text);
            else Debug.Log(text);
        }

        // Free the cursor while the console is on screen; lock it again for a player not on autopilot.
        private void OnConsoleOpened() { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
        private void OnConsoleClosed()
        {
            // Leaves the cursor free when there is no local player yet or the player is on
            // autopilot; it is only locked for a player controlling the pawn.
            var pawn = _client != null && _client.LocalPlayer != null
                ? _client.LocalPlayer.GetComponent<PlayerController>() : null;
            if (pawn != null && !pawn.Autopilot)
                Cursor.lockState = CursorLockMode.Locked;
        }

        // Share whatever EventSystem exists, and only bring a persistent one when there isn't one at all.
        private static void EnsureEventSystem()
        {
            // A second EventSystem would compete with the scene's own, so one is only made when
            // none exists at all.
            if (EventSystem.current != null || Object.FindAnyObjectByType<EventSystem>() != null)
                return;
            var go = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
            // Kept across scene loads so the console stays usable after the first scene unloads.
            Object.DontDestroyOnLoad(go);
        }
    }

    /// <summary>
    /// A ring buffer of unscaled frame times, for the console's 'fps' command: the console sits on the frame
    /// it is measuring, so it must be measured from somewhere else.
    /// </summary>
    public sealed class FrameTimes : MonoBehaviour
    {
        /// <summary>
        /// At 60 fps, 600 frames covers about ten seconds.
        /// </summary>
        private const int Capacity = 600;
        private readonly float[] _ms = new float[Capacity];
        /// <summary>
        /// _next is where the next frame time is written; _count stops growing at Capacity once the
        /// buffer has wrapped.
        /// </summary>
        private int _next, _count;
        private static FrameTimes _instance;

        /// <summary>The recorder, created on first use and kept for the session.</summary>
        public static FrameTimes Ensure()
        {
            // One recorder per session; later calls return the same one instead of adding another.
            if (_instance != null)
                return _instance;
            var go = new GameObject("frame times");
            Object.DontDestroyOnLoad(go);
            return _instance = go.AddComponent<FrameTimes>();
        }

        private void Update()
        {
            // Unscaled time, so pausing or slowing the game with timeScale does not skew the
            // numbers.
            _ms[_next] = Time.unscaledDeltaTime * 1000f;
            _next = (_next + 1) % Capacity;
            if (_count < Capacity) _count++;
        }

        public string Report()
        {
            // Under ten samples the percentile and average say little.
            if (_count < 10)
                return "timing frames: ask again in a few seconds";
            // Copying before sorting keeps the ring buffer in write order for Update. When the
            // buffer has wrapped, all 600 slots are copied, so order in the ring does not matter.
            var sorted = new float[_count];
            System.Array.Copy(_ms, sorted, _count);
            System.Array.Sort(sorted);
            float sum = 0;
            foreach (float f in sorted)
                sum += f;
            float mean = sum / _count;
            // The 99th percentile index is floor(count × 0.99): with 600 frames it is sorted[594],
            // always below count, so never out of range.
            return $"last {_count} frames: {mean:0.00} ms average ({1000f / mean:0} fps), " +
                   $"99th percentile {sorted[(int)(_count * 0.99f)]:0.00} ms, worst {sorted[_count - 1]:0.00} ms";
        }
    }

    /// <summary>
    /// Finite-value checks for renderers and cameras: one infinite or NaN scale, position or rotation drives
    /// a renderer's bounds to infinity, which breaks culling.
    /// </summary>
    public static class RendererCheck
    {
        public static bool IsFinite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        public static bool IsFinite(Vector3 v) => IsFinite(v.x) && IsFinite(v.y) && IsFinite(v.z);
        public static bool IsFinite(Quaternion q) => IsFinite(q.x) && IsFinite(q.y) && IsFinite(q.z) && IsFinite(q.w);
        public static bool IsFinite(Bounds b) => IsFinite(b.center) && IsFinite(b.extents);

        /// <summary>"position"/"rotation"/"scale"/"bounds" for the first non-finite part of the transform
        /// that drives this renderer's bounds, or null when they are all finite.</summary>
        public static string Problem(Bounds bounds, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // The order sets which cause is reported: a bad position is named before the bounds it
            // spoils.
            if (!IsFinite(position)) return "position";
            if (!IsFinite(rotation)) return "rotation";
            if (!IsFinite(scale)) return "scale";
            if (!IsFinite(bounds.center) || !IsFinite(bounds.extents)) return "bounds";
            return null;
        }

        public static string Problem(Renderer renderer)
        {
            var t = renderer.transform;
            return Problem(renderer.bounds, t.position, t.rotation, t.lossyScale);
        }

        /// <summary>
        /// Scans every camera and every enabled, active renderer in a loaded scene for non-finite values and
        /// appends a readable line per finding to <paramref name="lines"/>. Returns the number of findings.
        /// <paramref name="reported"/> (optional) remembers previous findings, so a loop that runs every frame
        /// reports each broken object once.
        /// </summary>
        public static int Scan(List<string> lines, HashSet<Object> reported = null)
        {
            int findings = 0;

            foreach (var camera in Camera.allCameras)
            {
                var t = camera.transform;
                // The "!(x > 0)" form is also true for NaN, which fails every comparison.
                if (!IsFinite(t.position) || !IsFinite(t.rotation) || !IsFinite(camera.fieldOfView)
                    || !IsFinite(camera.aspect) || !(camera.aspect > 0f)
                    || !IsFinite(camera.nearClipPlane) || !IsFinite(camera.farClipPlane)
                    || !(camera.farClipPlane > camera.nearClipPlane))
                {
                    // HashSet.Add returns false for an object already reported, so it is counted
                    // and listed only once.
                    if (reported == null || reported.Add(camera))
                    {
                        findings++;
                        lines.Add($"camera '{PathOf(t)}': position {t.position} rotation {t.rotation} "
                            + $"fov {camera.fieldOfView} aspect {camera.aspect} "
                            + $"clip {camera.nearClipPlane}..{camera.farClipPlane}");
                    }
                }
            }

            // FindObjectsOfTypeAll also returns inactive objects and project assets, which the
            // checks below filter out.
            foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                // Project assets (prefabs, materials) are not in a scene; skip anything without one, and
                // anything inactive.
                if (!renderer.gameObject.scene.IsValid() || !renderer.gameObject.activeInHierarchy)
                    continue;
                var problem = Problem(renderer);
                // A renderer is only added to reported when it has a problem, so a healthy one can
                // still be reported once it breaks.
                if (problem == null || (reported != null && !reported.Add(renderer)))
                    continue;
                findings++;
                lines.Add(Describe(renderer, problem));
            }

            return findings;
        }

        public static string Describe(Renderer r, string problem)
        {
            var t = r.transform;
            return $"{r.GetType().Name} '{PathOf(t)}' has a non-finite {problem}: "
                + $"bounds {r.bounds.center} +/- {r.bounds.extents}, "
                + $"position {t.position}, rotation {t.rotation}, scale {t.lossyScale}, "
                + $"local position {t.localPosition}, local scale {t.localScale}";
        }

        public static string PathOf(Transform t)
        {
            var sb = new System.Text.StringBuilder(t.name);
            // Builds the full hierarchy path from the root down, e.g. "Ship/Hull/Panel".
            for (var p = t.parent; p != null; p = p.parent)
                sb.Insert(0, p.name + "/");
            return sb.ToString();
        }

        /// <summary>
        /// Kept for the whole session, so each owner is warned about at most once.
        /// </summary>
        private static readonly HashSet<Object> Reported = new HashSet<Object>();

        /// <summary>
        /// Logs, once per owner, when it draws a mesh with non-finite world bounds. Editor only.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        public static void CheckDraw(Object owner, Bounds worldBounds, Mesh mesh)
        {
            // The finite check runs first so the common healthy draw costs no set lookup.
            if (IsFinite(worldBounds) || owner == null || !Reported.Add(owner))
                return;
            string path = owner is Component c ? PathOf(c.transform) : owner.name;
            Debug.LogWarning($"[render] {owner.GetType().Name} '{path}' drew mesh '{(mesh != null ? mesh.name : "?")}' with non-finite bounds {worldBounds.center} +/- {worldBounds.extents} (logged once)", owner);
        }
    }
}
