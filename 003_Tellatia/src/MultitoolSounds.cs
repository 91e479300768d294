using Nebula;
using UnityEngine;
using System.Collections.Generic;

namespace Tellatia
{
    /// <summary>
    /// The click on the mode switch: one cue when a pawn's multitool mode
    /// changes, whoever changed it, pitched by the new mode.
    /// </summary>
    public sealed class MultitoolSounds : MonoBehaviour
    {
        private const float Volume = 0.35f;
        private const float OthersRange = 20f;

        private readonly Dictionary<PlayerController, MultitoolMode> _seen = new();
        private readonly List<PlayerController> _gone = new();

        private void Start()
        {
            // Without a client or audio there is nothing to hear, so LateUpdate never runs.
            if (!NebulaRuntime.IsClient || !GameAudio.Available)
                enabled = false;
        }

        private void LateUpdate()
        {
            foreach (PlayerController pawn in PlayerController.All)
            {
                if (pawn == null || !pawn.IsSpawned)
                    continue;

                MultitoolMode mode = pawn.CurrentTool;
                if (!_seen.TryGetValue(pawn, out MultitoolMode previous))
                {
                    // The first sighting of a pawn records its mode; it is
                    // not a change anyone made.
                    _seen[pawn] = mode;
                    continue;
                }
                if (previous == mode)
                    continue;

                // The mode is recorded even when no click plays, so a change made while seated or
                // incapacitated is not heard later.
                _seen[pawn] = mode;

                if (!pawn.IsIncapacitated && !pawn.IsSeated)
                {
                    // Higher modes click higher: value 0 plays at 0.9, value 3 at 1.2.
                    float pitch = 0.9f + 0.1f * (byte)mode;
                    GameAudio.Play(GameAudio.ToolSwitch, pawn.EyePosition, pawn.IsOwner,
                                   Volume, 1.5f, OthersRange, pitch);
                }
            }

            _gone.Clear();
            foreach (PlayerController pawn in _seen.Keys)
            {
                // Unity's == null catches destroyed pawns. A pawn that spawns again is then
                // recorded silently as a first sighting.
                if (pawn == null || !pawn.IsSpawned)
                    _gone.Add(pawn);
            }
            // Removal happens after the loop, because a Dictionary cannot change while its keys
            // are enumerated.
            foreach (PlayerController pawn in _gone)
                _seen.Remove(pawn);
        }
    }
}
