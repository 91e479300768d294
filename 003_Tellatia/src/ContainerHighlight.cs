using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// Edit-mode affordance: the selected container's meshes gain a highlight
    /// shell, so you can see at a glance which one will be acted on.
    /// Cheap by construction: one child GameObject per mesh it wraps, toggled -
    /// never per frame, never a per-state shell rebuild.
    /// One owner for the whole game: only one thing can be the selected
    /// container, whoever selected it.
    /// </summary>
    public static class ContainerHighlight
    {
        public const string MaterialResource = "ContainerHighlight";

        static ContainerHighlightShell _current;
        static Material _material;
        static bool _materialLoaded;

        // Statics must fully reset across domain reloads.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _current = null;
            _material = null;
            _materialLoaded = false;
        }

        /// <summary>The container currently highlighted, or null.</summary>
        public static GameObject Current => _current != null ? _current.gameObject : null;

        /// <summary>Move the highlight to <paramref name="target"/>, or clear it
        /// with null. The target's shells are built on first use.
        /// Safe to call every frame with the same value: no-ops unless it changed.</summary>
        public static void Show(GameObject target)
        {
            // A target that already carries shells reuses them; Build runs once per container,
            // since AddComponent only happens when none exists.
            ContainerHighlightShell container = target != null ? target.GetComponent<ContainerHighlightShell>() : null;
            if (target != null && container == null)
            {
                Material material = Material;
                // With no material, no shell component is added, so a later call after the asset
                // appears can still build one.
                if (material == null) return;   // still no material - nothing to show
                container = target.AddComponent<ContainerHighlightShell>();
                container.Build(material);
            }
            // Same target as before, or null while nothing is shown: nothing to toggle.
            if (container == _current) return;

            // Switch the old shells off before recording the new owner, so at most one container
            // is lit at a time.
            if (_current != null) _current.SetOn(false);
            _current = container;
            if (_current != null) _current.SetOn(true);
        }

        public static void Clear() => Show(null);

        static Material Material
        {
            get
            {
                // The flag, not the material's nullness, marks the load as done: a missing asset
                // is looked up and warned about once, not on every Show.
                if (_materialLoaded) return _material;
                _materialLoaded = true;
                _material = Resources.Load<Material>(MaterialResource);
                if (_material == null)
                    Debug.LogWarning($"[inventory] no Resources/{MaterialResource} material: containers won't highlight");
                return _material;
            }
        }
    }

    /// <summary>A container's highlight shells: one GameObject per mesh the
    /// container already has, parented under that mesh, using the highlight
    /// material on every submesh, hidden until switched on.</summary>
    [AddComponentMenu("")]
    [DisallowMultipleComponent]
    public sealed class ContainerHighlightShell : MonoBehaviour
    {
        const string ShellName = "Highlight";

        readonly System.Collections.Generic.List<GameObject> _shells = new System.Collections.Generic.List<GameObject>();

        public void Build(Material material)
        {
            // Shells wrap only the "Model" child's meshes when it exists, else every mesh under
            // the container.
            Transform source = transform.Find("Model");
            foreach (MeshFilter filter in (source != null ? source : transform).GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer renderer = filter.GetComponent<MeshRenderer>();
                // Skipping meshes already named Highlight keeps a rebuild from wrapping earlier
                // shells.
                if (filter.sharedMesh == null || renderer == null || filter.name == ShellName)
                    continue;

                GameObject shell = new GameObject(ShellName)
                {
                    layer = filter.gameObject.layer,
                    hideFlags = HideFlags.DontSave
                };
                // Parenting with worldPositionStays false makes the shell follow its mesh at
                // identity local pose, so it overlays it exactly.
                shell.transform.SetParent(filter.transform, false);
                shell.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer meshRenderer = shell.AddComponent<MeshRenderer>();
                // One slot per submesh so every submesh is drawn; at least one when subMeshCount
                // is zero. A mesh with 3 submeshes gets 3 copies of the highlight.
                Material[] materials = new Material[Mathf.Max(1, filter.sharedMesh.subMeshCount)];
                for (int i = 0; i < materials.Length; i++) materials[i] = material;
                meshRenderer.sharedMaterials = materials;
                // Shadows and probes off keep the shell from darkening or lighting the scene it
                // overlays.
                meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                meshRenderer.receiveShadows = false;
                meshRenderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                meshRenderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
                shell.SetActive(false);
                _shells.Add(shell);
            }
        }

        public void SetOn(bool on)
        {
            for (int i = 0; i < _shells.Count; i++)
                if (_shells[i] != null) _shells[i].SetActive(on);
        }

        void OnDestroy()
        {
            // Shells live under the meshes, not under this component, so they are destroyed
            // explicitly.
            for (int i = 0; i < _shells.Count; i++)
                if (_shells[i] != null) Destroy(_shells[i]);
            _shells.Clear();
        }
    }
}
