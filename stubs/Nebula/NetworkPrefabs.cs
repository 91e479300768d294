// Stand-in for Nebula's NetworkPrefabs: the registered prefab list (ids are positions in it) and instancing by id.
using System.Collections.Generic;
using UnityEngine;

namespace Nebula
{
    public static class NetworkPrefabs
    {
        static readonly List<GameObject> Prefabs = new List<GameObject>();

        /// <summary>Replaces the registration: ids are positions in this list, the same on every role.</summary>
        public static void Register(List<GameObject> prefabs)
        {
            Prefabs.Clear();
            if (prefabs != null) Prefabs.AddRange(prefabs);
        }

        internal static void Reset() => Prefabs.Clear();

        public static bool TryGetId(GameObject prefab, out ushort id)
        {
            int index = prefab != null ? Prefabs.IndexOf(prefab) : -1;
            id = index >= 0 ? (ushort)index : ushort.MaxValue;
            return index >= 0;
        }

        public static ushort IdOf(GameObject prefab) => TryGetId(prefab, out ushort id) ? id : ushort.MaxValue;

        internal static bool TryGetIdByName(string name, out ushort id)
        {
            id = ushort.MaxValue;
            for (int i = 0; i < Prefabs.Count; i++)
                if (Prefabs[i] != null && Prefabs[i].name == name) { id = (ushort)i; return true; }
            return false;
        }

        internal static string NameOf(ushort id) => id < Prefabs.Count && Prefabs[id] != null ? Prefabs[id].name : "";

        /// <summary>An unspawned instance of a registered prefab, or null for an unknown id.</summary>
        public static NetworkIdentity Instantiate(ushort id, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (id >= Prefabs.Count || Prefabs[id] == null)
            {
                NebulaLog.Error($"[nebula] no network prefab with id {id} ({Prefabs.Count} registered)");
                return null;
            }
            GameObject instance = Object.Instantiate(Prefabs[id], position, rotation, parent);
            // A prefab is an active asset: its instance wakes up (Awake) as it is made, whatever state the template is kept in.
            if (!instance.activeSelf) instance.SetActive(true);
            NetworkIdentity identity = instance.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                NebulaLog.Error($"[nebula] network prefab {Prefabs[id].name} has no NetworkIdentity");
                Object.Destroy(instance);
                return null;
            }
            identity.PrefabId = id;
            return identity;
        }
    }
}
