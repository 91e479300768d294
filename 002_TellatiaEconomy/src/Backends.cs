using System;
using System.Collections.Generic;

namespace Tellatia.Economy
{
    /// <summary>What a backend is given to <b>reach</b> its keeper with.</summary>
    public sealed class EconomyConnectionSettings
    {
        /// <summary>The keeper's address.</summary>
        public string Uri = "";
        /// <summary>The keeper's economy and the name of its master ledger.</summary>
        public string Database = "";
        /// <summary>The shared secret the real keeper holds.</summary>
        public string WorkerSecret = "";

        /// <summary>A name that appears in the keeper's log lines about him.</summary>
        public string WorkerLabel = "";

        /// <summary>What each stack weighs, in whole units; an item not here weighs nothing.</summary>
        public IReadOnlyList<ItemSize> Items = Array.Empty<ItemSize>();

        public override string ToString() { return Database + " at " + Uri; }
    }

    /// <summary>The backends there are, by name, so settings can say which one they reach with without naming one. A backend's assembly registers itself when loaded.</summary>
    public static class EconomyBackends
    {
        /// <summary>The one backend there is.</summary>
        public const string SpacetimeDb = "spacetimedb";

        /// <summary>
        /// Names are matched ignoring case, so "SpacetimeDB" and "spacetimedb" are one entry.
        /// </summary>
        private static readonly Dictionary<string, Func<EconomyConnectionSettings, IEconomyBackend>> Factories =
            new Dictionary<string, Func<EconomyConnectionSettings, IEconomyBackend>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Offers a factory under a name.</summary>
        public static void Register(string name, Func<EconomyConnectionSettings, IEconomyBackend> factory)
        {
            // A later registration under the same name replaces the earlier one.
            lock (Factories) Factories[name] = factory;
        }

        /// <summary>Whether one is offered under the name.</summary>
        public static bool Has(string name)
        {
            // Known backends load first, so one whose assembly is present but not yet loaded is
            // still found.
            LoadKnown();
            lock (Factories) return Factories.ContainsKey(name);
        }

        /// <summary>One bound to the settings, disconnected, or null when none is offered under the name.</summary>
        public static IEconomyBackend Create(string name, EconomyConnectionSettings settings)
        {
            LoadKnown();
            Func<EconomyConnectionSettings, IEconomyBackend> f;
            // A null name is looked up as "", since a dictionary rejects a null key.
            lock (Factories) Factories.TryGetValue(name ?? "", out f);
            // The factory runs outside the lock, so building a backend does not hold up other
            // lookups.
            return f == null ? null : f(settings);
        }

        /// <summary>
        /// These are assembly-qualified type names, resolved by reflection alone.
        /// </summary>
        private static readonly string[] KnownImplementations =
        {
            "Tellatia.Economy.Spacetime.SpacetimeEconomyBackend, Tellatia.Economy.Spacetime", };

        private static bool _loadedKnown;

        // Nothing user-facing in this assembly references a backend's one, so merely offering one must not be what brings it into the process.
        private static void LoadKnown()
        {
            lock (Factories)
            {
                if (_loadedKnown) return;
                // The flag is set before loading, so the attempt runs at most once per process and
                // a missing assembly is never retried.
                _loadedKnown = true;
            }
            // GetType with false returns null for an absent assembly. The null-conditionals then
            // skip any type lacking a public static parameterless Register, so nothing throws.
            foreach (var type in KnownImplementations)
                Type.GetType(type, false)?.GetMethod("Register", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, Type.EmptyTypes, null)?.Invoke(null, null);
        }
    }
}
