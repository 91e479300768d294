/*
 * Works out which circular claim a point on the ground (x, z) is standing in, within one scope
 * string. KnownClaim holds a claim as a circle with an owner and a name. ClaimRules.IndexAt picks
 * the claim with the nearest centre whose circle covers the point. ClaimBanner.Update calls it on
 * every tick and keeps the current claim until the point is past its edge by Hysteresis. It stays
 * silent on a re-entry that comes within RepeatSeconds of leaving. RelationOf and Caption then
 * turn the claim that was entered into the banner's caption.
 */
using System.Collections.Generic;

namespace Tellatia
{

/// <summary>
/// The constructor turns null strings into "", so the Owner and Scope comparisons below never see
/// null on a constructed value.
/// </summary>
public readonly struct KnownClaim
{
    public readonly ulong Id;
    public readonly Tellatia.Economy.ClaimKind Kind;
    public readonly string Owner;
    public readonly string Name;
    public readonly string Scope;
    public readonly float X,  Z,  Radius;

    public KnownClaim(ulong id, Tellatia.Economy.ClaimKind kind, string owner, string name, string scope, float x, float z, float radius)
    {
        Id = id;
        Kind = kind;
        Owner = owner ?? "";
        Name = name ?? "";
        Scope = scope ?? "";
        X = x;
        Z = z;
        Radius = radius;
    }

    /// <summary>
    /// Distance on the flat ground only, with height ignored: a claim centred at (0, 0) and a point
    /// at (3, 4) give 5.
    /// </summary>
    public float DistanceFrom(float x, float z)
    {
        float dx = x - X;
        float dz = z - Z;
        return (float)System.Math.Sqrt(dx * dx + dz * dz);
    }

    public override string ToString() => $"{Kind} '{Name}' on {Scope} at ({X:0.#}, {Z:0.#}) r {Radius:0.#}";
}

public readonly struct ClaimBannerText
{
    public readonly ulong ClaimId;
    public readonly string Title;
    public readonly string Caption;

    public ClaimBannerText(ulong claimId, string title, string caption)
    {
        ClaimId = claimId;
        Title = title ?? "";
        Caption = caption ?? "";
    }

    public override string ToString() => Title + " / " + Caption;
}

public static class ClaimRules
{
    /// <summary>
    /// A settlement's claim id comes from its settlement id. It is the first eight bytes of SHA-256
    /// of "tellatia/settlement/" plus the id, read in BitConverter's byte order. The same
    /// settlement gets the same id on every run, and changing the prefix changes every settlement's
    /// id.
    /// </summary>
    public static ulong SettlementClaimId(string settlementId)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        ulong id = System.BitConverter.ToUInt64(sha.ComputeHash(
            System.Text.Encoding.UTF8.GetBytes("tellatia/settlement/" + settlementId)), 0);
        // A zero hash is mapped to 1 because ClaimBanner uses 0 to mean "in no claim".
        return id == 0 ? 1uL : id;
    }

    public static string OutpostName(string ownerName) =>
        string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}'s outpost", 
            string.IsNullOrEmpty(ownerName) ? "Someone" : ownerName);

    /// <summary>
    /// The order of checks matters. A settlement is World whatever its owner, an own claim wins
    /// over crew, and an empty owner or empty me never matches.
    /// </summary>
    public static ClaimRelation RelationOf(in KnownClaim claim, string me, System.Collections.Generic.ICollection<string> crew)
    {
        if (claim.Kind == Tellatia.Economy.ClaimKind.Settlement) return ClaimRelation.World;
        if (!string.IsNullOrEmpty(me) && claim.Owner == me) return ClaimRelation.Own;
        if (crew != null && claim.Owner.Length > 0 && crew.Contains(claim.Owner)) return ClaimRelation.Crew;
        return ClaimRelation.Stranger;
    }

    public static string Caption(ClaimRelation relation) => relation switch
    {
        ClaimRelation.World => ClaimText.SettlementCaption,
        ClaimRelation.Own => ClaimText.OwnOutpostCaption,
        ClaimRelation.Crew => ClaimText.CrewOutpostCaption,
        _ => ClaimText.OutpostCaption,
    };

    /// <summary>
    /// Returns -1 when no claim in the scope covers the point. Example: A at (0, 0) and B at (6,
    /// 0), both with r 10, and a point at (4, 0): dA is 4 and dB is 2, so B's index is returned.
    /// margin widens every radius.
    /// </summary>
    public static int IndexAt(IReadOnlyList<KnownClaim> claims, string scope, float x, float z, float margin = 0f)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        for (int i = 0; i < claims.Count; i++)
        {
            KnownClaim c = claims[i];
            if (c.Scope != scope) continue;
            float d = c.DistanceFrom(x, z);
            // Using >= instead of > keeps the earlier index when two claims are the same distance
            // away.
            if (d > c.Radius + margin || d >= bestDist) continue;
            best = i;
            bestDist = d;
        }

        return best;
    }
}

public sealed class ClaimBanner
{

    /// <summary>
    /// A claim is left only when the distance goes past Radius + Hysteresis. With r 35 and 4, the
    /// point stays inside until 39 m out.
    /// </summary>
    public float Hysteresis = 4f;

    public float RepeatSeconds = 30f;
    /// <summary>
    /// Maps each claim id to the time it was last left. Entries are removed only by Reset.
    /// </summary>
    private readonly Dictionary<ulong, double> _leftAt = new();
    private ulong _inside;

    public ulong Inside => _inside;

    public void Reset()
    {
        _inside = 0;
        _leftAt.Clear();
    }

    /// <summary>
    /// Returns true only for an entry that is reported. When it returns false, entered stays
    /// default. A current claim that is gone from the list, or is on another scope, counts as left.
    /// </summary>
    public bool Update(IReadOnlyList<KnownClaim> claims, string scope, float x, float z, double now, out KnownClaim entered)
    {
        entered = default;

        if (_inside != 0)
        {
            int currentIndex = -1;
            for (int i = 0; i < claims.Count; i++)
            {
                if (claims[i].Id == _inside)
                {
                    currentIndex = i;
                    break;
                }
            }

            if (currentIndex >= 0 && claims[currentIndex].Scope == scope)
            {
                KnownClaim current = claims[currentIndex];
                if (current.DistanceFrom(x, z) <= current.Radius + Hysteresis)
                    return false;
            }

            // The leave time is stored before the new search, so the repeat check below already
            // sees it.
            _leftAt[_inside] = now;
            _inside = 0;
        }

        int i2 = ClaimRules.IndexAt(claims, scope, x, z);
        if (i2 < 0) return false;

        KnownClaim claim = claims[i2];
        // _inside is set even when the entry is not reported, so the same claim does not fire on
        // the next tick. Example: left at t=100 and back at t=110 with RepeatSeconds 30, so 10 <
        // 30 and nothing is reported.
        _inside = claim.Id;
        if (_leftAt.TryGetValue(claim.Id, out double leftAt) && now - leftAt < RepeatSeconds)
            return false;

        entered = claim;
        return true;
    }
}
}
