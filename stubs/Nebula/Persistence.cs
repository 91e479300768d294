// Stand-in for Nebula's persistence: entity records in an in-memory store (kept in a file between runs when
// NebulaPersistence.StoreFile names one), saved at despawn, when dirty and at quit, applied and restored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Nebula
{
    /// <summary>Where a record puts its entity: scope, container and pose relative to the container's content root.</summary>
    public readonly struct EntityLocation
    {
        public readonly string ScopeKey;
        public readonly string ContainerId;
        public readonly Vector3 LocalPosition;
        public readonly Quaternion LocalRotation;

        public EntityLocation(string scopeKey, string containerId, Vector3 localPosition, Quaternion localRotation)
        {
            ScopeKey = scopeKey ?? "";
            ContainerId = containerId ?? "";
            LocalPosition = localPosition;
            LocalRotation = localRotation;
        }

        public static EntityLocation Of(Container container, Vector3 localPosition, Quaternion localRotation) =>
            new EntityLocation(container != null ? container.ScopeKey : "", container != null ? container.ContainerId : "", localPosition, localRotation);
    }

    /// <summary>One saved entity (or a plain document the game stores the same way).</summary>
    [Serializable]
    public sealed class PersistedEntityRecord
    {
        public string Key = "";
        public ushort PrefabId = ushort.MaxValue;
        public string PrefabName = "";
        public int SceneId;
        public string ScopeKey = "";
        public string ContainerId = "";
        /// <summary>The key of the entity carrying this one (cargo aboard a ship), or "".</summary>
        public string CarrierKey = "";
        public Vector3 LocalPosition;
        public Quaternion LocalRotation = Quaternion.identity;
        public Vector3 Velocity;
        public uint Epoch;
        public bool ServerDriven;
        /// <summary>A client owned it (a player): it comes back through its owner's login, not with its container.</summary>
        public bool Owned;
        /// <summary>Its FrameAttachment held it at its pose: it comes back attached there.</summary>
        public bool Attached;
        public string Name = "";
        public byte[] State = Array.Empty<byte>();

        public EntityLocation Location
        {
            set
            {
                ScopeKey = value.ScopeKey;
                ContainerId = value.ContainerId;
                LocalPosition = value.LocalPosition;
                LocalRotation = value.LocalRotation;
            }
        }

        public PersistedEntityRecord Clone()
        {
            PersistedEntityRecord copy = (PersistedEntityRecord)MemberwiseClone();
            copy.State = State != null ? (byte[])State.Clone() : Array.Empty<byte>();
            return copy;
        }
    }

    public interface IPersistenceStore
    {
        void Save(PersistedEntityRecord record);
        void Delete(string key);
        /// <summary>Answers with the record, or null when there is none.</summary>
        void Load(string key, Action<PersistedEntityRecord> done);
        /// <summary>Runs once every write queued so far has landed.</summary>
        void WhenWritten(Action done);
    }

    /// <summary>Whether the store answer being delivered is a failure; read inside Load and WhenWritten callbacks.</summary>
    public static class PersistenceAnswer
    {
        public static bool Failed { get; internal set; }
    }

    /// <summary>The store kept in this process's memory: every write lands at once. With a file, it starts with the
    /// records saved there and writes them all back at each flush.</summary>
    sealed class MemoryStore : IPersistenceStore
    {
        internal readonly Dictionary<string, PersistedEntityRecord> Records = new Dictionary<string, PersistedEntityRecord>();
        readonly string _file;
        bool _changed;

        [Serializable]
        sealed class Saved { public List<PersistedEntityRecord> Records = new List<PersistedEntityRecord>(); }

        internal MemoryStore(string file)
        {
            _file = file;
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return;
            foreach (PersistedEntityRecord record in JsonUtility.FromJson<Saved>(File.ReadAllText(file)).Records) Records[record.Key] = record;
            NebulaLog.Info($"[nebula] persistence: {Records.Count} records read from {file}");
        }

        /// <summary>Writes the records to the file, when there is one and they changed since the last flush.</summary>
        internal void Flush()
        {
            if (!_changed || string.IsNullOrEmpty(_file)) return;
            _changed = false;
            File.WriteAllText(_file, JsonUtility.ToJson(new Saved { Records = new List<PersistedEntityRecord>(Records.Values) }));
        }

        public void Save(PersistedEntityRecord record)
        {
            if (record == null || string.IsNullOrEmpty(record.Key)) return;
            Records[record.Key] = record.Clone();
            _changed = true;
        }

        public void Delete(string key)
        {
            if (key != null && Records.Remove(key)) _changed = true;
        }

        public void Load(string key, Action<PersistedEntityRecord> done)
        {
            PersistedEntityRecord record = key != null && Records.TryGetValue(key, out PersistedEntityRecord r) ? r.Clone() : null;
            PersistenceAnswer.Failed = false;
            done?.Invoke(record);
        }

        public void WhenWritten(Action done)
        {
            Flush();
            PersistenceAnswer.Failed = false;
            done?.Invoke();
        }
    }

    /// <summary>Marks an entity as saved in the store under a key.</summary>
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class PersistentEntity : MonoBehaviour
    {
        string _key = "";
        public string Key { get => _key; set => _key = value ?? ""; }
        public bool HasBeenSaved { get; internal set; }
        internal bool Dirty;

        /// <summary>Saves the entity at the next periodic save.</summary>
        public void MarkDirty() => Dirty = true;
    }

    /// <summary>A record's State: per behaviour type, its WritePersistentState bytes, and its [Persist] variables.</summary>
    public static class PersistentStateCodec
    {
        const string VariablesSuffix = "/vars";

        public static bool TryReadBehaviourState(byte[] state, string behaviourTypeName, out ArraySegment<byte> bytes)
        {
            bytes = default;
            if (state == null || state.Length == 0) return false;
            NetworkReader reader = new NetworkReader(state);
            int count = reader.ReadUShort();
            int offset = 2;
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                int length = reader.ReadInt();
                offset += 2 + System.Text.Encoding.UTF8.GetByteCount(name ?? "") + 4;
                if (name == behaviourTypeName)
                {
                    bytes = new ArraySegment<byte>(state, offset, length);
                    return true;
                }
                reader.Skip(length);
                offset += length;
            }
            return false;
        }

        internal static byte[] Write(NetworkIdentity identity)
        {
            List<(string, byte[])> sections = new List<(string, byte[])>();
            foreach (NetworkBehaviour behaviour in identity.Behaviours)
            {
                string name = behaviour.GetType().Name;
                NetworkWriter own = new NetworkWriter(64);
                behaviour.WritePersistentState(own);
                if (own.Length > 0) sections.Add((name, own.ToArray()));
                NetworkWriter vars = new NetworkWriter(32);
                List<FieldInfo> fields = PersistedFields(behaviour.GetType());
                vars.WriteUShort((ushort)fields.Count);
                foreach (FieldInfo field in fields)
                {
                    NetworkWriter value = new NetworkWriter(16);
                    ((NetworkVariableBase)field.GetValue(behaviour))?.Write(value);
                    vars.WriteString(field.Name);
                    vars.WriteInt(value.Length);
                    vars.WriteBytes(value.ToArray(), 0, value.Length);
                }
                if (fields.Count > 0) sections.Add((name + VariablesSuffix, vars.ToArray()));
            }
            NetworkWriter writer = new NetworkWriter(128);
            writer.WriteUShort((ushort)sections.Count);
            foreach ((string name, byte[] bytes) in sections)
            {
                writer.WriteString(name);
                writer.WriteInt(bytes.Length);
                writer.WriteBytes(bytes, 0, bytes.Length);
            }
            return writer.ToArray();
        }

        internal static void Read(byte[] state, NetworkIdentity identity)
        {
            foreach (NetworkBehaviour behaviour in identity.Behaviours)
            {
                string name = behaviour.GetType().Name;
                if (TryReadBehaviourState(state, name + VariablesSuffix, out ArraySegment<byte> vars))
                {
                    NetworkReader reader = new NetworkReader(vars);
                    int count = reader.ReadUShort();
                    List<FieldInfo> fields = PersistedFields(behaviour.GetType());
                    for (int i = 0; i < count; i++)
                    {
                        string fieldName = reader.ReadString();
                        int length = reader.ReadInt();
                        FieldInfo field = fields.Find(f => f.Name == fieldName);
                        NetworkVariableBase variable = field != null ? (NetworkVariableBase)field.GetValue(behaviour) : null;
                        if (variable != null) variable.Read(new NetworkReader(reader.ReadBytes(length)));
                        else reader.Skip(length);
                    }
                }
                if (TryReadBehaviourState(state, name, out ArraySegment<byte> own))
                    behaviour.ReadPersistentState(new NetworkReader(own));
            }
        }

        static readonly Dictionary<Type, List<FieldInfo>> Fields = new Dictionary<Type, List<FieldInfo>>();

        static List<FieldInfo> PersistedFields(Type type)
        {
            if (Fields.TryGetValue(type, out List<FieldInfo> list)) return list;
            list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.IsDefined(typeof(PersistAttribute)) && typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) list.Add(f);
            Fields[type] = list;
            return list;
        }
    }

    /// <summary>A worker's persistence: loads, applies, saves and restores entity records.</summary>
    public sealed class NebulaPersistence
    {
        readonly NebulaWorker _worker;
        readonly HashSet<string> _restored = new HashSet<string>();
        readonly MemoryStore _store;

        /// <summary>Stand-in only: the file the store is kept in between runs (the host's: beside the program). Null
        /// (the default, and tests'): the store lives in the worker's memory only.</summary>
        public static string StoreFile { get; set; }

        internal NebulaPersistence(NebulaWorker worker)
        {
            _worker = worker;
            _store = new MemoryStore(StoreFile);
            // Quitting takes the worker down with the process: everything is saved, as at a shutdown.
            Application.quitting += () => SaveDirty(true);
        }

        public bool IsConnected => true;
        public IPersistenceStore Store => _store;

        public event Action<NetworkIdentity> EntityRestored;

        public void Load(string key, Action<PersistedEntityRecord> done) => _store.Load(key, done);

        /// <summary>The live entity saved under a key.</summary>
        public NetworkIdentity Find(string key) => FindLive(key);

        internal static NetworkIdentity FindLive(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            foreach (NetworkIdentity identity in NebulaHost.Spawned)
            {
                PersistentEntity p = identity.Persistent;
                if (p != null && p.Key == key) return identity;
            }
            return null;
        }

        /// <summary>Puts a record's saved state (and with applyPose its place) onto an entity, before or after it spawns.</summary>
        public void Apply(PersistedEntityRecord record, NetworkIdentity identity, bool applyPose)
        {
            if (record == null || identity == null) return;
            PersistentEntity persistent = identity.Persistent;
            if (persistent != null)
            {
                persistent.Key = record.Key;
                persistent.HasBeenSaved = true;
            }
            identity.Epoch = record.Epoch;
            PersistentStateCodec.Read(record.State, identity);
            if (!applyPose) return;
            Container container = ContainerRegistry.FindById(record.ContainerId);
            if (container != null) identity.SetLocalPose(container, record.LocalPosition, record.LocalRotation);
        }

        /// <summary>Brings a saved entity back: instantiated in its container (or aboard its carrier), applied and spawned server-driven.</summary>
        public NetworkIdentity Restore(PersistedEntityRecord record)
        {
            if (record == null || record.Owned || FindLive(record.Key) != null) return null;
            Container container = null;
            if (!string.IsNullOrEmpty(record.CarrierKey))
            {
                NetworkIdentity carrier = FindLive(record.CarrierKey);
                container = carrier != null ? carrier.Carried : null;
            }
            else container = ContainerRegistry.FindById(record.ContainerId);
            ushort prefabId = record.PrefabId;
            if (container == null || (prefabId == ushort.MaxValue && !NetworkPrefabs.TryGetIdByName(record.PrefabName, out prefabId))) return null;
            Transform root = container.ContentRoot;
            NetworkIdentity identity = NetworkPrefabs.Instantiate(prefabId, root.TransformPoint(record.LocalPosition),
                root.rotation * record.LocalRotation, root);
            if (identity == null) return null;
            Apply(record, identity, false);
            identity.Epoch = record.Epoch + 1;
            identity.Motion.Velocity = record.Velocity;
            if (!string.IsNullOrEmpty(record.Name)) identity.name = record.Name;
            _worker.SpawnServerDriven(identity, container);
            if (record.Attached) identity.GetComponent<FrameAttachment>()?.Attach(container, record.LocalPosition, record.LocalRotation, false);
            EntityRestored?.Invoke(identity);
            foreach (PersistedEntityRecord aboard in new List<PersistedEntityRecord>(_store.Records.Values))
                if (aboard.CarrierKey == record.Key) Restore(aboard);
            return identity;
        }

        /// <summary>Whether the saved entities of a container are back.</summary>
        public bool IsContainerRestored(string containerId) => containerId != null && _restored.Contains(containerId);

        internal void RestoreContainer(Container container)
        {
            foreach (PersistedEntityRecord record in new List<PersistedEntityRecord>(_store.Records.Values))
                if (record.ContainerId == container.ContainerId && string.IsNullOrEmpty(record.CarrierKey)
                    && record.ScopeKey == container.ScopeKey && record.PrefabId != ushort.MaxValue)
                    Restore(record);
            _restored.Add(container.ContainerId);
        }

        /// <summary>The entity as a record, under its key (a keyless one gets a key of its own).</summary>
        internal PersistedEntityRecord RecordOf(NetworkIdentity identity)
        {
            PersistentEntity persistent = identity.Persistent;
            if (string.IsNullOrEmpty(persistent.Key)) persistent.Key = "entity:" + Guid.NewGuid().ToString("N");
            PersistedEntityRecord record = new PersistedEntityRecord
            {
                Key = persistent.Key,
                PrefabId = identity.PrefabId,
                PrefabName = NetworkPrefabs.NameOf(identity.PrefabId),
                Epoch = identity.Epoch,
                ServerDriven = identity.IsServerDriven,
                Owned = identity.OwnerClientId != 0,
                Attached = identity.GetComponent<FrameAttachment>()?.Attached == true,
                Name = identity.name,
                Velocity = identity.Motion.Velocity,
                State = PersistentStateCodec.Write(identity),
            };
            // Aboard a carrier the record names the carrier; otherwise the first static container around it.
            Container around = identity.Container;
            NetworkIdentity carrier = around != null ? around.Carrier : null;
            if (carrier != null && carrier.Persistent != null && !string.IsNullOrEmpty(carrier.Persistent.Key))
            {
                record.CarrierKey = carrier.Persistent.Key;
                record.ScopeKey = around.ScopeKey;
                record.LocalPosition = around.ContentRoot.InverseTransformPoint(identity.transform.position);
                record.LocalRotation = Quaternion.Inverse(around.ContentRoot.rotation) * identity.transform.rotation;
                return record;
            }
            while (around != null && around.IsDynamic) around = around.Enclosing;
            record.Location = around != null
                ? EntityLocation.Of(around, around.ContentRoot.InverseTransformPoint(identity.transform.position),
                    Quaternion.Inverse(around.ContentRoot.rotation) * identity.transform.rotation)
                : new EntityLocation(identity.ScopeKey, "", identity.transform.position, identity.transform.rotation);
            return record;
        }

        internal void Save(NetworkIdentity identity)
        {
            PersistentEntity persistent = identity.Persistent;
            if (persistent == null) return;
            _store.Save(RecordOf(identity));
            persistent.HasBeenSaved = true;
            persistent.Dirty = false;
        }

        /// <summary>At despawn: a final save, or the record forgotten.</summary>
        internal void AtDespawn(NetworkIdentity identity, bool save)
        {
            PersistentEntity persistent = identity.Persistent;
            if (persistent == null) return;
            if (save) Save(identity);
            else if (!string.IsNullOrEmpty(persistent.Key)) _store.Delete(persistent.Key);
            _store.Flush();
        }

        /// <summary>Saves every entity marked dirty (all persistent ones when everything is going away).</summary>
        internal void SaveDirty(bool all)
        {
            foreach (NetworkIdentity identity in new List<NetworkIdentity>(NebulaHost.Spawned))
            {
                PersistentEntity persistent = identity.Persistent;
                if (persistent != null && identity.HasAuthority && (all || persistent.Dirty)) Save(identity);
            }
            _store.Flush();
        }
    }
}
