// Stand-in for Nebula's NebulaGameMode and PlayerInfo: the game's hooks for worker start, player spawn and player despawn.
using System;
using UnityEngine;

namespace Nebula
{
    /// <summary>Who is joining: the connection, the chosen name and the signed-in account ("" for a guest).</summary>
    public readonly struct PlayerInfo
    {
        public readonly ulong ClientId;
        public readonly string Name;
        public readonly string Identity;
        public readonly bool IsBot;

        public PlayerInfo(ulong clientId, string name, string identity, bool isBot)
        {
            ClientId = clientId;
            Name = name ?? "";
            Identity = identity ?? "";
            IsBot = isBot;
        }

        public override string ToString() => $"{Name} (client {ClientId})";
    }

    /// <summary>The game's rules in the scene; the bootstrap finds it and calls it.</summary>
    public abstract class NebulaGameMode : MonoBehaviour
    {
        /// <summary>The worker is up (registered, control plane loaded).</summary>
        public virtual void OnWorkerStarted(NebulaWorker worker) { }

        /// <summary>A player logs in on this worker: call complete with the factory that spawns their pawn (once).</summary>
        public virtual void BeginSpawnPlayer(NebulaWorker worker, PlayerInfo player, Container container, Action<Func<NetworkIdentity>> complete)
        {
            PlayerInfo info = player;
            complete(() => OnSpawnPlayer(worker, in info, container));
        }

        /// <summary>Makes the player's pawn; a pawn returned unspawned is spawned in the container, owned by the player.</summary>
        public virtual NetworkIdentity OnSpawnPlayer(NebulaWorker worker, in PlayerInfo player, Container container) => null;

        public virtual void OnPlayerDespawn(NebulaWorker worker, NetworkIdentity player) { }
    }
}
