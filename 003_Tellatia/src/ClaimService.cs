using System.Collections.Generic;
using Nebula;
using Tellatia.Economy;
using UnityEngine;

namespace Tellatia {
/// <summary>
/// Seeds the world's claims.
/// 
/// Settlements from <see cref="ClaimCatalog.Settlements"/> are placed in the store at start. If the
/// store isn't ready yet, seeding is retried a few seconds later.
/// </summary>
public sealed class ClaimService : MonoBehaviour
{
    const float RetrySeconds = 5f;

    /// <summary>Set in Awake.</summary>
    public static ClaimService Instance { get; private set; }

    /// <summary>Cleared on a subsystem-registration reset (a fresh Domain Reload).</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { Instance = null; }

    /// <summary>
    /// This counts PlaceClaim results still to come; the last one decides between retrying and
    /// being seeded.
    /// </summary>
    private int _pending;
    private bool _seeded;

    public bool SettlementsSeeded => _seeded;
    private float _retryAt = -1f;

    void Awake()
    {
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    void Start()
    {
        SeedSettlements();
    }

    void Update()
    {
        // A negative _retryAt means no retry is pending. Unscaled time keeps a pause from delaying
        // it.
        if (_retryAt >= 0f && Time.unscaledTime >= _retryAt)
        {
            _retryAt = -1f;
            SeedSettlements();
        }
    }

    // ---- places ----

    void SeedSettlements()
    {
        var ready = new List<ClaimSpec>();
        foreach (var settlement in ClaimCatalog.Default.Settlements)
        {
            if (settlement == null || string.IsNullOrEmpty(settlement.Id)) continue;
            ready.Add(settlement.ToSpec());
        }

        _pending = ready.Count;
        // With nothing to seed, seeding counts as done at once.
        _seeded = ready.Count == 0;
        // The flag is shared by every result in this round. One Unavailable makes the whole set be
        // placed again, including specs that succeeded.
        bool retry = false;
        foreach (var spec in ready)
        {
            EconomyService.Store.PlaceClaim(spec, ContainerId.None, default)
                .Then(r =>
                {
                    _pending--;
                    if (r.Ok)
                        NebulaLog.Info($"[claims] settlement {spec.Name} is claimed: {spec}");
                    else if (r.Error == EconomyError.Unavailable)
                        retry = true;
                    else
                        NebulaLog.Warn($"[claims] settlement {spec.Name} could not be claimed ({r}); nothing stops building there until it is");
                    // Failures other than Unavailable are only logged, and seeding still ends as
                    // done.
                    if (_pending > 0) return;

                    if (retry)
                    {
                        _retryAt = Time.unscaledTime + RetrySeconds;
                    }
                    else
                    {
                        _seeded = true;
                    }
                });
        }
    }
}
}
