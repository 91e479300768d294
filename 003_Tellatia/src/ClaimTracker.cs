using System;
using System.Collections.Generic;
using Nebula;
using UnityEngine;

namespace Tellatia {

/// <summary>
/// The claim banner: which claim the local pawn is standing in, as it changes. Claims are the
/// catalog settlements and the spawned <see cref="ClaimBeacon"/> objects in the scene.
///
/// A change of the claim under the pawn raises <see cref="Entered"/>, by <see cref="ClaimBanner"/>'s
/// rule: where claims overlap the nearest centre counts, a claim is only left once the pawn is past
/// its edge by the hysteresis, and coming back within a while of leaving shows nothing.
/// Off any planet the pawn counts as outside every claim.
/// </summary>
public sealed class ClaimTracker : MonoBehaviour
{
    /// <summary>
    /// Claims are checked four times a second, not every frame.
    /// </summary>
    const float CheckSeconds = 0.25f;

    public static ClaimTracker Instance { get; private set; }

    /// <summary>Cleared on a subsystem-registration reset (a fresh Domain Reload).</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() { Instance = null; Entered = null; }

    /// <summary>A claim became the one under the local pawn.</summary>
    public static event Action<ClaimBannerText> Entered;

    // ---- watchers ----

    readonly List<KnownClaim> _claims = new();
    /// <summary>
    /// This set is reused on each entry so no new set is allocated.
    /// </summary>
    readonly HashSet<string> _crew = new();
    readonly ClaimBanner _banner = new();
    NebulaClient _client;
    PlayerController _pawn;
    float _nextCheck;

    public IReadOnlyList<KnownClaim> Claims => _claims;

    public ulong Inside => _banner.Inside;

    void Awake()
    {
        Instance = this;
        var config = ClaimCatalog.Default;
        // Settings are copied once here, so later catalog edits don't reach the banner.
        _banner.Hysteresis = config.BannerHysteresis;
        _banner.RepeatSeconds = config.BannerRepeatSeconds;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    // ---- checking ----

    void Update()
    {
        // Unscaled time keeps checks running while paused and keeps RepeatSeconds in real seconds.
        if (Time.unscaledTime < _nextCheck) return;
        _nextCheck = Time.unscaledTime + CheckSeconds;

        if (_client == null) _client = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Client : null;

        NetworkIdentity identity = _client != null ? _client.LocalPlayer : null;
        var pawn = identity != null ? identity.GetComponent<PlayerController>() : null;
        // A different pawn object starts fresh, so the previous pawn's claim and leave times don't
        // carry over.
        if (pawn != _pawn)
        {
            _pawn = pawn;
            _banner.Reset();
        }

        // Claims are collected before the pawn check, so Claims stays current for other readers
        // even without a pawn.
        Collect(_claims);
        if (_pawn == null || !_pawn.IsSpawned || _pawn.Identity == null) return;

        string scope = _pawn.Identity.ScopeKey ?? "";
        if (!SystemLayout.IsAnyPlanet(scope))
        {
            // Update still runs so any held claim is left and its leave time recorded; no banner
            // is raised off a planet.
            _banner.Update(_claims, scope, 0f, 0f, Time.unscaledTimeAsDouble, out var cleared);
            return;
        }

        // Claim centres are compared with the x and z of this absolute position.
        Vector3 absolute = SystemLayout.ToAbsolute(Nebula.World.NebulaChunks.GridFor(scope), _pawn.Identity.ToScope(_pawn.transform.position));
        if (!_banner.Update(_claims, scope, absolute.x, absolute.z, Time.unscaledTimeAsDouble, out KnownClaim entered))
        {
            return;
        }

        // The crew is rebuilt only on entry, the only time the relation is needed.
        _crew.Clear();
        foreach (CrewRoster.SummaryMember member in _pawn.CrewMembers)
            if (!string.IsNullOrEmpty(member.Identity)) _crew.Add(member.Identity);
        ClaimRelation relation = ClaimRules.RelationOf(in entered, _pawn.CrewIdentity, _crew);
        var text = new ClaimBannerText(entered.Id, entered.Name, ClaimRules.Caption(relation));
        NebulaLog.Info($"[claims] entered {entered} ({relation})");
        Entered?.Invoke(text);
    }

    /// <summary>
    /// The catalog settlements first, then every spawned, sized claim beacon
    /// (overlaps then resolve by <see cref="ClaimRules.IndexAt"/>).
    /// </summary>
    public static void Collect(List<KnownClaim> into)
    {
        // Settlements are added before beacons, so a settlement wins an exact distance tie in
        // ClaimRules.IndexAt.
        into.Clear();
        foreach (var s in ClaimCatalog.Default.Settlements)
        {
            if (s == null || string.IsNullOrEmpty(s.Id)) continue;
            into.Add(new KnownClaim(s.ClaimId, Tellatia.Economy.ClaimKind.Settlement, "", s.Name, s.Scope, s.Center.x, s.Center.y, s.Radius));
        }

        foreach (ClaimBeacon beacon in ClaimBeacon.All)
        {
            // Beacons that aren't spawned, have no id or have no size are skipped. Id 0 would read
            // as outside every claim.
            if (beacon == null || !beacon.IsSpawned || beacon.ClaimId.Value == 0 || beacon.Radius.Value <= 0f) continue;
            into.Add(beacon.Known);
        }
    }
}

/// <summary>
/// Shot and hit feedback, client-side only: a laser bolt flying from each shot's start to its end,
/// a shot sound and flash at the start, an impact sound and flash where the bolt lands (with dust
/// on a miss), and the hit, kill and hurt sounds.
///
/// Driven by the PlayerController events <c>ShotFired</c>, <c>HitConfirmed</c> and
/// <c>DamageTaken</c>.
/// </summary>
public sealed class CombatFeedback : MonoBehaviour
{
    [Tooltip("Material for the bolts and sparks (an unlit URP material). Empty = a plain unlit material made at runtime.")]
    public Material TracerMaterial;


    LaserBolts _bolts;
    Material _runtimeMaterial;

    // ---- lifecycle ----

    void Start()
    {
        // On a non-client the component is disabled and subscribes to nothing. The unsubscribes in
        // OnDestroy are harmless then.
        if (!NebulaRuntime.IsClient)
        {
            enabled = false;
            return;
        }

        PlayerController.ShotFired += OnShotFired;
        PlayerController.HitConfirmed += OnHitConfirmed;
        PlayerController.DamageTaken += OnDamageTaken;
    }

    void OnDestroy()
    {
        PlayerController.ShotFired -= OnShotFired;
        PlayerController.HitConfirmed -= OnHitConfirmed;
        PlayerController.DamageTaken -= OnDamageTaken;
        // The bolts are made on the first shot, so they may still be null here.
        _bolts?.Clear();
        if (_runtimeMaterial != null) Destroy(_runtimeMaterial);
    }

    void Update()
    {
        _bolts?.Update();
    }

    // ---- events ----

    void OnShotFired(PlayerController shooter, Vector3 from, Vector3 to, bool hit)
    {
        if (_bolts == null)
        {
            _bolts = new LaserBolts(transform, Material());
            _bolts.Arrived += OnBoltArrived;
        }

        bool own = shooter != null && shooter.IsOwner;
        _bolts.Fire(from, to, hit, own);
        GameAudio.Shot(from, own);
        Color color = own ? LaserBolts.OwnColor : LaserBolts.EnemyColor;
        GameFx.Flash(from, Visible(color), 3f, 1.5f, 0.06f, own ? 0f : 0.25f);
    }

    // The bolt colour can be over 1 in any channel (HDR): taken raw the point flash would come
    // out over-exposed, so only the hue is kept (see Visible).
    static void OnBoltArrived(Vector3 at, Vector3 back, bool hit, Color color)
    {
        GameAudio.PlayAt(GameAudio.BoltImpact, at, hit ? 0.35f : 0.5f, 1.5f, 30f, UnityEngine.Random.Range(0.92f, 1.08f));
        GameFx.Flash(at + back * 0.1f, Visible(color), 2.5f, 1.2f,0.08f, 0.3f);
        if (!hit)
            GameFx.Emit(GameFx.Style.Dust, at + back * 0.08f, 3, new Color(0.6f, 0.58f, 0.55f, 0.5f), 0.25f, 0.8f,back * 0.8f, 0.4f);
    }

    /// <summary>
    /// This scales so the brightest channel is 1 and forces alpha to 1. For example, (4, 2, 0.5)
    /// becomes (1, 0.5, 0.125).
    /// </summary>
    static Color Visible(Color c)
    {
        float m = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        return m <= 1f ? c : new Color(c.r / m, c.g / m, c.b / m, 1f);
    }

    static void OnHitConfirmed(PlayerController shooter, bool kill)
    {
        if (kill)
        {
            GameAudio.Kill();
            return;
        }

        GameAudio.Hit();
    }

    static void OnDamageTaken(PlayerController victim, float amount)
    {
        // Only the local player's own damage plays the hurt sound.
        if (victim != null && victim.IsOwner) GameAudio.Hurt();
    }

    // ---- helpers ----

    Material Material()
    {
        // An assigned material is left alone, and only the runtime one is destroyed in OnDestroy.
        if (TracerMaterial != null) return TracerMaterial;
        if (_runtimeMaterial == null)
        {
            // This falls back to the built-in unlit shader when the URP one isn't found.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            _runtimeMaterial = new Material(shader);
        }

        return _runtimeMaterial;
    }
}
}
