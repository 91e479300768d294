using System;
using Nebula;
using Nebula.EntityRequests;
using Nebula.World;
using UnityEngine;
namespace Tellatia
{
/// <summary>
/// Every copy's view of the structures placed in the universe, and the way to change them.
///
/// A piece lives in a <see cref="StructureSection"/> - a saved entity in the container its chunk is in,
/// which only that container's worker may change. So a change asks that worker (register/request):
/// applied right there if this copy has authority, or relayed to the one that does. A section comes
/// into being the first time a piece is built in its chunk; if nothing answers a request within the
/// request timeout, the attempt is refused as unavailable, so the client can retry later. Taking a
/// piece out, or toggling one, needs the section to exist already.
/// </summary>
public sealed class StructureService : MonoBehaviour
{
    public static StructureService Instance { get; private set; }

    /// <summary>Ask the copy whose container the piece's chunk is in to make a change - place, remove or toggle.</summary>
    public const ushort EditRequest = 3201;

    public enum EditOp : byte
    {
        Place = 1,
        Remove = 2,
        Toggle = 3,
    }

    /// <summary>
    /// Statics survive a domain-reload-free play mode restart, so the instance is cleared before
    /// scenes load.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Instance = null;
    }

    void Awake()
    {
        Instance = this;
        // Claim code counts pieces through this hook, so it only works while a service is alive.
        ClaimBeacon.PiecesInside = CountPiecesInside;
    }

    void OnDestroy()
    {
        if (Instance != this) return;
        Instance = null;
        // Clear the hook only while this is the current service, so a newer service's hook is not wiped out.
        if (ClaimBeacon.PiecesInside == (Func<KnownClaim, int>)CountPiecesInside) ClaimBeacon.PiecesInside = null;
    }

    NebulaWorker _worker;
    bool _hooked;

    void Update()
    {
        // Registration waits until the worker exists and is registered, which may be some frames
        // after Awake; the flag keeps the handler from being registered twice.
        if (_hooked) return;
        // The bootstrap may not exist yet, so the worker is looked up each frame until found.
        if (_worker == null) _worker = NebulaBootstrap.Instance != null ? NebulaBootstrap.Instance.Worker : null;
        if (_worker == null || !_worker.IsRegistered) return;

        _hooked = true;
        _worker.RegisterEntityRequestHandler(EditRequest, OnEditRequest);
    }

    /// <summary>
    /// Place, remove or toggle a piece in the structure set of the chunk at <paramref name="chunk"/> in
    /// the client scope <paramref name="scope"/>. Applied right away if this copy's worker owns that
    /// container, asked of the one that does otherwise; <paramref name="done"/> gets the outcome.
    /// </summary>
    public void Edit(string scope, Vector3Int chunk, EditOp op, int index, StructurePiece piece, Action<StructureResult> done)
    {
        var local = StructureSection.Find(scope, chunk);
        if (local != null && local.HasAuthority)
        {
            done(Apply(local, op, index, piece));
            return;
        }

        // Not here, or they're not the container's worker. Ask them.
        if (_worker == null) { done(StructureResult.Unavailable); return; }

        var key = StructurePieces.SectionKey(scope, chunk);

        // No section in that chunk yet: if this worker owns the container, it makes the section itself.
        // Only the place op; an edit can't target a chunk with no section.
        if (local == null && op == EditOp.Place && TryCreate(scope, chunk, piece, out var created))
        {
            done(created);
            return;
        }

        // Payload is op byte, index int, packed piece ulong, and OnEditRequest reads it back in
        // the same order.
        var writer = new NetworkWriter(16);
        writer.WriteByte((byte)op);
        writer.WriteInt(index);
        writer.WriteULong(piece.Packed);
        // The reply callback gets 5 seconds; past that the status is not Ok and the edit ends as
        // Unavailable or NoPiece.
        _worker.RequestEntity(key, EditRequest, writer.ToArray(), r =>
        {
            // The reply's first byte is the StructureResult that the owning copy sent back from
            // OnEditRequest.
            if (r.Status == EntityRequestStatus.Ok && r.Reply.Length > 0) { done((StructureResult)r.Reply[0]); return; }

            // Nobody had an answer - no section there anywhere. A place may still make a new section
            // here; anything else is refused and worth a retry.
            if (r.Status == EntityRequestStatus.NoHandler && op == EditOp.Place && TryCreate(scope, chunk, piece, out var createdLater)) { done(createdLater); return; }

            NebulaLog.Info($"[structures] {key}: {op} not applied ({r.Status})");
            // NoHandler means no section exists anywhere, so a remove or toggle has no piece to
            // act on; a place that could not create one here, or any other failure, is reported as
            // Unavailable.
            done(r.Status == EntityRequestStatus.NoHandler && op != EditOp.Place ? StructureResult.NoPiece : StructureResult.Unavailable);
        }, 5f);
    }

    static StructureResult Apply(StructureSection section, EditOp op, int index, in StructurePiece piece)
    {
        switch (op)
        {
            case EditOp.Place:
                return section.TryAdd(piece);
            case EditOp.Remove:
                return section.TryRemove(index, piece);
            case EditOp.Toggle:
            {
                var def = BuildPieceCatalog.Default.Find(piece.Type);
                if (def == null) return StructureResult.UnknownPiece;
                // Switchable is checked before Openable, so a piece with both features toggles as
                // a switch (kind 1); a piece with neither cannot be toggled.
                byte kind = (def.Features & BuildPieceFeatures.Switchable) != 0 ? (byte)1
                    : (def.Features & BuildPieceFeatures.Openable) != 0 ? (byte)2
                    : (byte)0;
                return kind == 0 ? StructureResult.UnknownPiece : section.TryToggle(index, piece, kind);
            }
            default:
                return StructureResult.Unavailable;
        }
    }

    void OnEditRequest(NetworkIdentity entity, ArraySegment<byte> payload, Action<byte[]> reply)
    {
        var section = entity != null ? entity.GetComponent<StructureSection>() : null;
        // The entity may have moved to another worker since the request was routed, so only the
        // current authority applies the edit.
        if (section == null || !section.HasAuthority) { reply(new[] { (byte)StructureResult.Unavailable }); return; }

        var reader = new NetworkReader(payload);
        var op = (EditOp)reader.ReadByte();
        var index = reader.ReadInt();
        var piece = StructurePiece.Unpack(reader.ReadULong());
        reply(new[] { (byte)Apply(section, op, index, piece) });
    }

    /// <summary>
    /// Make the first section in a chunk, with <paramref name="piece"/> in it, if this copy's worker owns
    /// the chunk's container, its content is loaded and what was saved there is restored. Returns false
    /// when no section was made here and the caller should carry on; true with <paramref name="result"/>
    /// set otherwise.
    /// </summary>
    bool TryCreate(string scope, Vector3Int chunk, in StructurePiece piece, out StructureResult result)
    {
        // A false return leaves result at Unavailable, so a caller that ignores the bool still
        // sees a refusal.
        result = StructureResult.Unavailable;
        if (_worker == null) return false;

        var grid = NebulaChunks.GridFor(scope);
        var container = grid != null ? ContainerRegistry.FindById(grid.ContainerIdOf(chunk)) : null;
        if (container == null || !container.IsOwnedBy(_worker.WorkerId) || !NebulaWorld.IsContentLoaded(container))
        {
            NebulaLog.Info($"[structures] {StructurePieces.SectionKey(scope, chunk)}: no new section here ({(container == null ? "the chunk isn't known" : !container.IsOwnedBy(_worker.WorkerId) ? $"the chunk is {container.OwnerWorkerId}'s" : "the chunk's content isn't loaded")})");
            return false;
        }

        // A section made before the container's saved data is restored would miss what was built there.
        if (_worker.Persistence == null || !_worker.Persistence.IsContainerRestored(container.ContainerId))
        {
            NebulaLog.Info($"[structures] {StructurePieces.SectionKey(scope, chunk)}: no new section yet (what was saved in the chunk isn't restored)");
            return false;
        }

        // A section may have appeared since the caller looked, and a second one in the same chunk
        // would share its key.
        if (StructureSection.Find(scope, chunk) != null)
        {
            return false;
        }

        var catalog = BuildPieceCatalog.Default;
        // Returning true stops the caller from relaying an unbuildable piece to other workers.
        if (catalog.Find(piece.Type) == null) { result = StructureResult.UnknownPiece; return true; }

        var gameMode = TellatiaGameMode.Instance;
        var prefab = gameMode != null ? gameMode.StructureSectionPrefab : null;
        if (prefab == null || !TellatiaGameMode.EnsureExtraPrefabs() || !NetworkPrefabs.TryGetId(prefab, out var typeId))
        {
            NebulaLog.Warn("[structures] no structure section prefab on TellatiaGameMode (Tellatia > Structures > Build Structure Assets)");
            // The attempt ends here as Unavailable rather than going back to the caller, since no
            // other copy could do better with the same setup.
            return true;
        }

        // The anchor is worked out from this first piece alone, and the section is spawned at that
        // point in the grid's frame.
        var absolute = StructurePieces.AnchorOf(new[] { piece }, catalog);
        var frame = SystemLayout.ToFrame(grid, StructurePieces.ToAbsolute(chunk, absolute));
        var spawned = NetworkPrefabs.Instantiate(typeId, frame, Quaternion.identity, container.transform);
        if (spawned == null) return true;

        var key = StructurePieces.SectionKey(scope, chunk);
        spawned.name = $"Structure section {chunk.x},{chunk.z}";
        var section = spawned.GetComponent<StructureSection>();
        var persistent = spawned.GetComponent<PersistentEntity>();
        // A spawned object without both components is thrown away, so no half-set-up section is
        // left in the container.
        if (section == null || persistent == null) { Destroy(spawned.gameObject); return true; }

        // All values are set before SpawnServerDriven, so the first state that gets replicated
        // already holds the piece.
        persistent.Key = key;
        section.ChunkX.Value = chunk.x;
        section.ChunkZ.Value = chunk.z;
        section.Anchor.Value = absolute;
        section.Pieces.Value = StructurePieces.Encode(new[] { piece });
        _worker.SpawnServerDriven(spawned, container);
        section.AttachAtAnchor();
        // Marks the new section for saving, so it persists even though nothing has changed since
        // it spawned.
        persistent.MarkDirty();
        NebulaLog.Info($"[structures] {key}: new section in {container.ContainerId} with {piece}");
        result = StructureResult.Done;
        return true;
    }

    /// <summary>How many structure pieces in this copy's loaded sections overlap the claim.</summary>
    public static int CountPiecesInside(KnownClaim claim)
    {
        var n = 0;
        var catalog = BuildPieceCatalog.Default;
        foreach (var section in StructureSection.All)
        {
            // Only spawned, loaded sections in the claim's scope are counted, so pieces in chunks
            // this copy has not loaded do not count.
            if (section == null || !section.IsSpawned || section.Scope != claim.Scope) continue;
            foreach (var piece in section.List)
            {
                var bounds = StructurePieces.Collider(piece, catalog.Find(piece.Type));
                var world = StructurePieces.ToAbsolute(section.Chunk, bounds.center);
                // The piece's footprint is reduced to a circle whose radius is the diagonal of its
                // half-extents; for example, extents of 1 and 1 give a radius of about 1.414.
                var half = new Vector2(bounds.extents.x, bounds.extents.z).magnitude;
                if (Tellatia.Economy.ClaimGeometry.Overlaps(claim.X, claim.Z, claim.Radius, world.x, world.z, half)) n++;
            }
        }
        return n;
    }

}
}
