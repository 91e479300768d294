// Stand-in for Nebula's control plane: worker-wide settings, scope rows and container leases, held in memory by the lone worker.
using System;
using System.Collections.Generic;

namespace Nebula
{
    public interface IControlPlane
    {
        /// <summary>Worker-wide settings; null until loaded.</summary>
        IReadOnlyDictionary<string, string> Settings { get; }
        string GetSetting(string key, string fallback = null);
        void SetSetting(string key, string value);
        bool IsConnected { get; }
        DateTime Now { get; }
        /// <summary>Refreshes a container's lease.</summary>
        void TouchContainer(string containerId);
    }

    /// <summary>A scope's row: its state ("active", "retired", …) and its containers.</summary>
    public sealed class ScopeInfo
    {
        public string Key = "";
        public string State = "";
        public List<string> ContainerIds = new List<string>();
    }

    /// <summary>A container's lease row.</summary>
    public sealed class LeaseInfo
    {
        public string ContainerId = "";
        public string WorkerId = "";
        public DateTime UpdatedAt;
    }

    public static class ScopeState
    {
        public const string Active = "active";
        public const string Retired = "retired";

        public static bool AdmitsClients(string state) => state == Active;
    }

    public static class ControlPlaneExtensions
    {
        public static ScopeInfo FindScope(this IControlPlane controlPlane, string scopeKey) =>
            controlPlane is ControlPlane plane && scopeKey != null && plane.Scopes.TryGetValue(scopeKey, out ScopeInfo scope) ? scope : null;

        public static LeaseInfo FindLease(this IControlPlane controlPlane, string containerId) =>
            controlPlane is ControlPlane plane && containerId != null && plane.Leases.TryGetValue(containerId, out LeaseInfo lease) ? lease : null;

        /// <summary>Every container of the scope is leased to a worker (leases never lapse while the lone worker runs).</summary>
        public static bool IsScopeReady(this IControlPlane controlPlane, ScopeInfo scope, float touchSeconds)
        {
            if (scope == null || scope.ContainerIds.Count == 0) return false;
            foreach (string id in scope.ContainerIds)
            {
                LeaseInfo lease = FindLease(controlPlane, id);
                if (lease == null || string.IsNullOrEmpty(lease.WorkerId)) return false;
            }
            return true;
        }
    }

    /// <summary>The lone worker's control plane.</summary>
    sealed class ControlPlane : IControlPlane
    {
        readonly Dictionary<string, string> _settings = new Dictionary<string, string>();
        internal readonly Dictionary<string, ScopeInfo> Scopes = new Dictionary<string, ScopeInfo>();
        internal readonly Dictionary<string, LeaseInfo> Leases = new Dictionary<string, LeaseInfo>();
        internal readonly NebulaWorker Worker;

        /// <summary>The settings a real control plane would hold come from the command line here:
        /// -nebula-setting KEY=VALUE, once per setting.</summary>
        internal ControlPlane(NebulaWorker worker)
        {
            Worker = worker;
            foreach (string setting in CommandLine.GetAll("nebula-setting"))
            {
                int eq = setting.IndexOf('=');
                if (eq > 0) _settings[setting.Substring(0, eq).Trim()] = setting.Substring(eq + 1).Trim();
            }
        }

        public IReadOnlyDictionary<string, string> Settings => Worker.IsRegistered ? _settings : null;
        public bool IsConnected => Worker.IsRegistered;
        public DateTime Now => DateTime.UtcNow;

        public string GetSetting(string key, string fallback = null) =>
            key != null && _settings.TryGetValue(key, out string value) ? value : fallback;

        public void SetSetting(string key, string value)
        {
            if (value == null) _settings.Remove(key);
            else _settings[key] = value;
        }

        public void TouchContainer(string containerId)
        {
            if (containerId != null && Leases.TryGetValue(containerId, out LeaseInfo lease)) lease.UpdatedAt = Now;
        }

        internal void SetScope(string scopeKey, string state)
        {
            if (!Scopes.TryGetValue(scopeKey, out ScopeInfo scope)) Scopes[scopeKey] = scope = new ScopeInfo { Key = scopeKey };
            scope.State = state;
        }

        internal void AddLease(string scopeKey, string containerId)
        {
            SetScope(scopeKey, Scopes.TryGetValue(scopeKey, out ScopeInfo s) ? s.State : ScopeState.Active);
            if (!Scopes[scopeKey].ContainerIds.Contains(containerId)) Scopes[scopeKey].ContainerIds.Add(containerId);
            Leases[containerId] = new LeaseInfo { ContainerId = containerId, WorkerId = Worker.WorkerId, UpdatedAt = Now };
        }
    }
}
