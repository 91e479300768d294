using System.Collections.Generic;
using Nebula;
using Nebula.World;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// One build square's construction as a network object.
    ///
    /// Everything here is mirror-driven. On a client the <see cref="Pieces"/> arrival replaces
    /// the copy's pieces wholesale and rebuilds the collider and the geometry, so a late join
    /// shows the same structure as if it had watched it go up; the host rebuilds from
    /// <see cref="Commit"/> when its own write did not run the hook.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [RequireComponent(typeof(FrameAttachment))]
    [DisallowMultipleComponent]
    public sealed class StructureSection : NetworkBehaviour
    {
        /// <summary>Every spawned section this peer has seen — placement walks it for collision.</summary>
        public static readonly List<StructureSection> All = new List<StructureSection>();

        [Persist] public NetworkVariable<byte[]> Pieces = new NetworkVariable<byte[]>(null);
        [Persist] public NetworkVariable<int> ChunkX = new NetworkVariable<int>(0);
        [Persist] public NetworkVariable<int> ChunkZ = new NetworkVariable<int>(0);

        /// <summary>Anchor pivot: the origin piece's centerline, in chunk-local metres. Piece
        /// coordinates are written against it; changing it re-pivots without moving anything.</summary>
        [Persist] public NetworkVariable<Vector3> Anchor = new NetworkVariable<Vector3>(Vector3.zero);

        private Transform _root;
        private MeshCollider _collider;
        private Mesh _mesh;
        private Transform _visuals;
        private readonly List<StructurePiece> _pieces = new List<StructurePiece>();
        private byte[] _built;
        private Vector3 _builtAnchor;
        private FrameAttachment _attachment;
        private Transform _functions;
        private readonly List<(StructurePiece piece, BuildPieceDefinition def, GameObject light)> _lights
            = new List<(StructurePiece, BuildPieceDefinition, GameObject)>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            Changed = null;
        }

        /// <summary>Fires whenever any section rebuilds on this peer; sections of the same scope
        /// recompute their lamps from it.</summary>
        public static event System.Action<StructureSection> Changed;

        public Vector3Int Chunk => new Vector3Int(ChunkX.Value, 0, ChunkZ.Value);

        /// <summary>The grid scope of the identity. Empty until the identity has spawned on
        /// this peer.</summary>
        public string Scope => Identity != null ? Identity.ScopeKey ?? "" : "";

        public string Key => StructurePieces.SectionKey(Scope, Chunk);
        public IReadOnlyList<StructurePiece> List { get { EnsureDecoded(); return _pieces; } }
        public Transform PiecesRoot => _root;

        private FrameAttachment Attachment => _attachment != null ? _attachment : _attachment = GetComponent<FrameAttachment>();

        /// <summary>Lights each switchable piece's lamp when it is switched on and its power
        /// works. Power may come from pieces in other sections of the scope, so the pieces
        /// around the anchor are gathered first.</summary>
        private void RefreshPower()
        {
            if (_lights.Count == 0) return;
            // 320 m from the anchor, on the horizontal plane only, bounds which sections can lend
            // power; pieces beyond it never light a lamp here.
            Collect(Scope, PowerScratch, StructurePieces.ToAbsolute(Chunk, Anchor.Value), 320f);
            foreach (var (piece, def, light) in _lights)
            {
                if (light == null) continue;
                // The PlacedPiece carries no section and index -1, so it stands for this piece
                // without pointing back into a section's list.
                PlacedPiece pp = new PlacedPiece(piece, def, Chunk, null, -1);
                // Both must hold: the piece is switched on and StructurePower finds a working
                // supply among the gathered pieces.
                light.SetActive(piece.Has(BuildPieceState.On) && StructurePower.Works(pp, PowerScratch));
            }
        }

        private static void OnAnyChanged(StructureSection changed)
        {
            foreach (StructureSection section in All)
            {
                // Only sections of the same scope refresh, and each recollects its own
                // neighbourhood, so one rebuild costs one Collect per section in the scope that
                // has lamps.
                if (section != null && section.IsSpawned && section.Scope == changed.Scope)
                    section.RefreshPower();
            }
        }

        public override void OnNetworkSpawn()
        {
            if (!All.Contains(this)) All.Add(this);
            // Removing before adding keeps the static handler registered once, however many
            // sections spawn.
            Changed -= OnAnyChanged;
            Changed += OnAnyChanged;
            Pieces.OnValueChanged += OnPiecesChanged;
            Anchor.OnValueChanged += OnAnchorChanged;
            // Builds from whatever Pieces holds at spawn, so a late joiner gets the full structure
            // without waiting for a change.
            Rebuild();
            // Only the authority writes the extent; OnGainedAuthority covers a copy that gains it
            // later.
            if (HasAuthority) ApplyExtent();
        }

        public override void OnGainedAuthority()
        {
            // Make sure a newly owned copy carries the section's extent rather than waiting
            // for the next placement.
            ApplyExtent();
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            Pieces.OnValueChanged -= OnPiecesChanged;
            Anchor.OnValueChanged -= OnAnchorChanged;
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_mesh != null) Destroy(_mesh);
        }

        private void OnPiecesChanged(byte[] was, byte[] now) { Rebuild(); }

        private void OnAnchorChanged(Vector3 was, Vector3 now) { PlaceRoot(); }

        private void EnsureDecoded()
        {
            // Shares the buffer the collider was built from: comparing values could keep a
            // list that no longer matches the mesh this peer holds.
            if (_built == Pieces.Value && _built != null) return;
            StructurePieces.Decode(Pieces.Value, _pieces);
        }

        public static StructureSection Find(string scope, Vector3Int chunk)
        {
            foreach (StructureSection section in All)
            {
                if (section != null && section.IsSpawned && section.ChunkX.Value == chunk.x
                    && section.ChunkZ.Value == chunk.z && section.Scope == scope) return section;
            }
            return null;
        }

        /// <summary>Every piece of a grid, for an overlap check. A caller may pass a position
        /// and a radius to skip sections whose anchor lies farther away.</summary>
        public static List<PlacedPiece> Collect(string scope, List<PlacedPiece> into, System.Nullable<Vector3> near = null, float radius = 0f)
        {
            into.Clear();
            BuildPieceCatalog catalog = BuildPieceCatalog.Default;
            foreach (StructureSection section in All)
            {
                if (section == null || !section.IsSpawned || section.Scope != scope) continue;
                // The radius filter is used only when both a position and a positive radius are
                // given; otherwise every section of the scope is collected.
                if (near.HasValue && radius > 0f)
                {
                    Vector3 c = StructurePieces.ToAbsolute(section.Chunk, section.Anchor.Value);
                    float dx = c.x - near.Value.x; float dz = c.z - near.Value.z;
                    // Squared distance on x and z: with radius 320, a section anchor 300 m east
                    // and 120 m north gives 90000 + 14400 = 104400 ≤ 102400 is false, so it is
                    // skipped.
                    if (dx * dx + dz * dz > radius * radius) continue;
                }
                IReadOnlyList<StructurePiece> list = section.List;
                for (int i = 0; i < list.Count; i++)
                    into.Add(new PlacedPiece(list[i], catalog.Find(list[i].Type), section.Chunk, section, i));
            }
            return into;
        }

        /// <summary>The section whose collider this is, if any — for connecting welds to the
        /// structure the player is standing on.</summary>
        public static StructureSection ForCollider(Collider collider)
        {
            return collider != null ? collider.GetComponentInParent<StructureSection>() : null;
        }

        private void Rebuild()
        {
            StructurePieces.Decode(Pieces.Value, _pieces);
            // Remembered by reference; EnsureDecoded and Commit compare against this exact array.
            _built = Pieces.Value;
            if (_root == null)
            {
                GameObject root = new GameObject("Pieces");
                _root = root.transform;
                _root.SetParent(transform, false);
            }
            PlaceRoot();
            BuildPieceCatalog catalog = BuildPieceCatalog.Default;
            BuildCollider(catalog);
            BuildFunctions(catalog);
            // Headless hosts build no geometry; the baked collider above is the whole
            // server-side presence.
            if (NebulaRuntime.IsClient) BuildVisuals(catalog);
            // Raised after every rebuild on this peer, including the host's direct ones, so lamps
            // across the scope re-evaluate.
            Changed?.Invoke(this);
        }

        /// <summary>Offsets the pieces' root by the anchor, so pieces written against it keep
        /// their place in the chunk.</summary>
        private void PlaceRoot()
        {
            if (_root == null) return;
            _builtAnchor = Anchor.Value;
            // Pieces are written relative to the anchor, so the root sits at minus the anchor to
            // put them back at their chunk-local place.
            _root.localPosition = -_builtAnchor;
            _root.localRotation = Quaternion.identity;
        }

        // Reused across rebuilds: a piece-heavy grid rebuilds on every placement.
        private static readonly List<Vector3> Verts = new List<Vector3>();
        private static readonly List<int> Tris = new List<int>();
        // A box is eight corners and twelve triangles.
        private static readonly int[] BoxTris = new int[] { 0,1,2, 0,2,3, 4,6,5, 4,7,6, 0,5,1, 0,4,5, 3,6,7, 3,2,6, 0,7,4, 0,3,7, 1,6,2, 1,5,6 };
        private static readonly List<Vector3> MeshVerts = new List<Vector3>();
        private static readonly List<int> MeshTris = new List<int>();
        private static readonly List<PlacedPiece> PowerScratch = new List<PlacedPiece>();

        private void BuildCollider(BuildPieceCatalog catalog)
        {
            Verts.Clear();
            Tris.Clear();
            foreach (StructurePiece p in _pieces)
            {
                BuildPieceDefinition def = catalog.Find(p.Type);
                // A fabricator's box collider comes with its kiosk (see BuildFunctions).
                if (def != null && def.Has(BuildPieceFunction.Fabricator)) continue;

                bool openable = def != null && (def.Features & BuildPieceFeatures.Openable) != 0;
                bool open = openable && p.Has(BuildPieceState.Open);
                // An open door leaves its gap without collision and keeps its frame.
                if (def != null && def.Collision == BuildPieceCollision.Mesh && def.CollisionMesh != null)
                {
                    AddMesh(def.CollisionMesh, StructurePieces.PieceToChunk(p));

                    // A closed door fills its gap with a box.
                    if (openable && !open && def.DoorSize != Vector3.zero) AddBox(StructurePieces.ToChunk(p, def.DoorBox));
                }
                else if (!open) AddBox(StructurePieces.Collider(p, def));
                else AddFrame(p, def.ColliderBox, def.DoorBox);
            }

            if (_collider == null)
            {
                GameObject col = new GameObject("Collider");
                col.transform.SetParent(_root, false);
                _collider = col.AddComponent<MeshCollider>();
            }
            if (_mesh == null) _mesh = new Mesh { name = "Section collider" };
            _mesh.Clear();
            // Clearing the index format is not shown here, so a mesh that once switched to 32-bit
            // indices stays 32-bit on later, smaller rebuilds; that is harmless, only larger.
            // Above 65000 vertices the 16-bit format cannot address every vertex.
            if (Verts.Count > 65000)
                _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            _mesh.SetVertices(Verts);
            _mesh.SetTriangles(Tris, 0);
            _mesh.RecalculateBounds();
            // Nulling first makes the collider take the mesh again even though the same Mesh
            // object is reassigned, so it picks up the new vertices. An empty mesh is never handed
            // to the collider; the collider is disabled instead.
            _collider.sharedMesh = null;
            if (Verts.Count > 0) _collider.sharedMesh = _mesh;
            _collider.enabled = Verts.Count > 0;
        }

        private static void AddBox(Bounds b)
        {
            int start = Verts.Count;
            Vector3 min = b.min, max = b.max;
            Verts.Add(new Vector3(min.x, min.y, min.z));
            Verts.Add(new Vector3(max.x, min.y, min.z));
            Verts.Add(new Vector3(max.x, min.y, max.z));
            Verts.Add(new Vector3(min.x, min.y, max.z));
            Verts.Add(new Vector3(min.x, max.y, min.z));
            Verts.Add(new Vector3(max.x, max.y, min.z));
            Verts.Add(new Vector3(max.x, max.y, max.z));
            Verts.Add(new Vector3(min.x, max.y, max.z));
            foreach (int i in BoxTris) Tris.Add(start + i);
        }

        /// <summary>The boxes round a door's gap in a box piece: either side of it and above it.</summary>
        private static void AddFrame(in StructurePiece p, Bounds box, Bounds gap)
        {
            Vector3 min = box.min, max = box.max;
            AddBox(StructurePieces.ToChunk(p, Span(min, new Vector3(gap.min.x, max.y, max.z))));
            AddBox(StructurePieces.ToChunk(p, Span(new Vector3(gap.max.x, min.y, min.z), max)));
            AddBox(StructurePieces.ToChunk(p, Span(new Vector3(gap.min.x, gap.max.y, min.z), new Vector3(gap.max.x, max.y, max.z))));
        }

        private static Bounds Span(Vector3 min, Vector3 max)
        {
            Bounds b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        private static void AddMesh(Mesh mesh, Matrix4x4 toChunk)
        {
            int start = Verts.Count;
            mesh.GetVertices(MeshVerts);
            mesh.GetTriangles(MeshTris, 0);
            // Collision mesh vertices are mapped through the piece's chunk pose; triangle indices
            // shift by the vertex count before this mesh.
            foreach (Vector3 v in MeshVerts) Verts.Add(toChunk.MultiplyPoint3x4(v));
            foreach (int i in MeshTris) Tris.Add(start + i);
        }

        /// <summary>The drawn pieces: each one's prefab under the section's visuals root, at its
        /// own pose. They drop every collider a prefab brings — the section's mesh collider is
        /// the whole collision story, and two owners of one surface is the single-owner rule
        /// broken. Rebuilt wholesale on every change.</summary>
        private void BuildVisuals(BuildPieceCatalog catalog)
        {
            // Destroy is deferred to frame end, so the old visuals briefly coexist with the new
            // ones.
            if (_visuals != null) Destroy(_visuals.gameObject);
            _lights.Clear();
            GameObject visuals = new GameObject("Visuals");
            _visuals = visuals.transform;
            _visuals.SetParent(_root, false);
            foreach (StructurePiece p in _pieces)
            {
                BuildPieceDefinition def = catalog.Find(p.Type);
                if (def == null || def.Prefab == null) continue;
                // One pose authority with the collider.
                Matrix4x4 toChunk = StructurePieces.PieceToChunk(p);
                GameObject instance = Instantiate(def.Prefab, _visuals);
                instance.transform.localPosition = toChunk.GetColumn(3);
                instance.transform.localRotation = toChunk.rotation;
                // Drops prefab colliders, including inactive ones, so the section collider alone
                // owns the surfaces.
                foreach (Collider extra in instance.GetComponentsInChildren<Collider>(true)) Destroy(extra);

                if ((def.Features & BuildPieceFeatures.Switchable) != 0)
                {
                    Transform lightT = instance.transform.Find("Light");
                    if (lightT != null) _lights.Add((p, def, lightT.gameObject));
                }
                if ((def.Features & BuildPieceFeatures.Openable) != 0)
                {
                    Transform door = instance.transform.Find("Door");
                    // The door model shows only while the piece is closed, matching the collider's
                    // door box.
                    if (door != null) door.gameObject.SetActive(!p.Has(BuildPieceState.Open));
                }
            }
        }

        private void BuildFunctions(BuildPieceCatalog catalog)
        {
            if (_functions != null) Destroy(_functions.gameObject);
            _functions = null;

            string key = Key;
            string scope = Scope;
            foreach (StructurePiece p in _pieces)
            {
                BuildPieceDefinition def = catalog.Find(p.Type);
                if (def == null || def.Functions == BuildPieceFunction.None) continue;
                // Pieces with only other function flags get no function object.
                if ((def.Functions & (BuildPieceFunction.LandingPad | BuildPieceFunction.CargoGrid | BuildPieceFunction.Fabricator)) == 0) continue;

                if (_functions == null)
                {
                    GameObject root = new GameObject("Functions");
                    _functions = root.transform;
                    _functions.SetParent(_root, false);
                }
                // The same matrix the collider pass used, so a function volume straddles
                // exactly the material that built it.
                Matrix4x4 toChunk = StructurePieces.PieceToChunk(p);
                // Rotation counts quarter turns about Y: 3 gives 270°.
                Quaternion rot = Quaternion.Euler(0f, p.Rotation * 90f, 0f);
                string pieceId = StructureFunctions.PieceKey(key, p);
                Vector3Int chunk = Chunk;

                if (def.Has(BuildPieceFunction.CargoGrid))
                {
                    // The cargo piece becomes a grid whose container is the section's.
                    GameObject garage = new GameObject("Cargo grid " + pieceId);
                    garage.transform.SetParent(_functions, false);
                    garage.transform.localPosition = toChunk.MultiplyPoint3x4(def.GridFloor);
                    garage.transform.localRotation = rot;
                    CargoGrid grid = garage.AddComponent<CargoGrid>();
                    grid.Cells = def.GridCells;
                    grid.LocalId = pieceId;
                    grid.ContainerSource = SectionContainer;
                }

                if (def.Has(BuildPieceFunction.LandingPad))
                {
                    // Landing pad plus its call button.
                    GameObject padObject = new GameObject("Landing pad " + pieceId);
                    padObject.transform.SetParent(_functions, false);
                    padObject.transform.localPosition = toChunk.MultiplyPoint3x4(def.PadOrigin);
                    padObject.transform.localRotation = rot;
                    ShipPad pad = padObject.AddComponent<ShipPad>();
                    pad.PadId = pieceId;
                    pad.VolumeHalfExtents = def.PadHalfExtents;
                    pad.Public = false;
                    pad.ClearIdleShips = false;
                    // A pad counts as large only when both half extents reach the limits, for
                    // example 15 by 22 m; 16 by 21 stays small.
                    pad.MaxShipSize = def.PadHalfExtents.x >= 15f && def.PadHalfExtents.z >= 22f
                        ? ShipSize.Large : ShipSize.Small;
                    pad.ContainerSource = SectionContainer;

                    // The button beside the pad, behind the owner check.
                    GameObject terminalObject = new GameObject("Call button");
                    terminalObject.transform.SetParent(_functions, false);
                    terminalObject.transform.localPosition = toChunk.MultiplyPoint3x4(def.ButtonPosition);
                    terminalObject.transform.localRotation = rot;
                    terminalObject.AddComponent<BoxCollider>().size = new Vector3(0.8f, 1.1f, 0.8f);
                    ShipPadButton terminal = terminalObject.AddComponent<ShipPadButton>();
                    terminal.Pad = pad;
                    Vector3 terminalAt = StructurePieces.ToAbsolute(chunk, terminalObject.transform.localPosition);
                    // The button's absolute position is captured once, at build time; the
                    // ownership check uses that point.
                    terminal.Refusal = pawn => StructureFunctions.OwnerRefusal(pawn, scope, terminalAt);
                }

                if (def.Has(BuildPieceFunction.Fabricator))
                {
                    // The building kit's recipe suite as a workstation shared by the claim.
                    GameObject bench = new GameObject("Fabricator " + pieceId);
                    bench.transform.SetParent(_functions, false);
                    Bounds bounds = StructurePieces.Collider(p, def);
                    bench.transform.localPosition = bounds.center;
                    BoxCollider kiosk = bench.AddComponent<BoxCollider>();
                    kiosk.size = bounds.size;

                    Transform spot = new GameObject("Use spot").transform;
                    spot.SetParent(_functions, false);
                    // Centred on the unit's width, one unit beyond its depth.
                    spot.localPosition = toChunk.MultiplyPoint3x4(new Vector3(def.Cells.x * 0.5f, 0f, def.Cells.z + 1f));

                    Fabricator fab = bench.AddComponent<Fabricator>();
                    fab.FabricatorId = pieceId;
                    fab.UseSpot = spot;
                    fab.Shared = true;
                    Vector3 benchAt = StructurePieces.ToAbsolute(chunk, bounds.center);
                    // An empty key when no claim covers the bench; Access then refuses everyone.
                    fab.SharedKey = () => StructureFunctions.ClaimAt(scope, benchAt.x, benchAt.z, out KnownClaim c)
                        ? $"claim:{c.Id:x16}" : "";
                    fab.Refusal = pawn =>
                    {
                        string refusal = StructureFunctions.OwnerRefusal(pawn, scope, benchAt);
                        if (refusal.Length > 0) return refusal;
                        // The refusal checks ownership first, then power; an empty string means
                        // allowed.
                        if (!StructureFunctions.IsPowered(scope, benchAt)) return "No power. Build a generator within 20 m.";
                        return "";
                    };
                    fab.Access = pawn => fab.RefusalFor(pawn).Length == 0
                        && !string.IsNullOrEmpty(fab.SharedKey());
                    bench.AddComponent<FabricatorKiosk>().Fabricator = fab;
                }
            }
        }

        /// <summary>The identity's container, or else the one the chunk grid spawned.</summary>
        private Container SectionContainer()
        {
            // The identity's container wins; the chunk grid's container is only a fallback.
            return Identity != null && Identity.Container != null ? Identity.Container : ChunkContainer();
        }

        public StructureResult TryAdd(in StructurePiece piece)
        {
            if (!HasAuthority) return StructureResult.Unavailable;
            EnsureDecoded();
            BuildPieceCatalog catalog = BuildPieceCatalog.Default;
            if (catalog.Find(piece.Type) == null) return StructureResult.UnknownPiece;
            // 500 pieces is the hard cap per section, checked before the overlap test.
            if (_pieces.Count >= 500) return StructureResult.Full;
            if (StructurePieces.FirstOverlap(_pieces, piece, catalog) >= 0) return StructureResult.Occupied;
            // A copy, so _pieces keeps matching the collider until Commit rebuilds from the
            // encoded array.
            List<StructurePiece> next = new List<StructurePiece>(_pieces) { piece };
            Commit(next);
            return StructureResult.Done;
        }

        /// <summary>Removes a piece. The expected piece keeps two callers off the same index.</summary>
        public StructureResult TryRemove(int index, in StructurePiece expected)
        {
            if (!HasAuthority) return StructureResult.Unavailable;
            EnsureDecoded();
            index = Resolve(index, expected);
            if (index < 0) return StructureResult.NoPiece;
            List<StructurePiece> next = new List<StructurePiece>(_pieces);
            next.RemoveAt(index);
            Commit(next);
            return StructureResult.Done;
        }

        /// <summary>Flips a stored toggle state bit of a piece — the host's answer to the
        /// panel prompt.</summary>
        public StructureResult TryToggle(int index, in StructurePiece expected, byte bit)
        {
            if (!HasAuthority) return StructureResult.Unavailable;
            EnsureDecoded();
            index = Resolve(index, expected);
            if (index < 0) return StructureResult.NoPiece;
            List<StructurePiece> next = new List<StructurePiece>(_pieces);
            // XOR flips every bit set in the argument, so a value with several bits set toggles
            // them all at once; zero leaves the piece unchanged but still commits.
            next[index] = next[index].WithState((byte)(next[index].State ^ bit));
            Commit(next);
            return StructureResult.Done;
        }

        /// <summary>The index a caller's expectation points at — itself while the structure is
        /// unchanged, or an equal piece elsewhere; -1 once the expectation no longer matches.</summary>
        private int Resolve(int index, in StructurePiece expected)
        {
            // Fast path: the caller's index still points at an equal piece. Otherwise the first
            // equal piece wins, so with two identical pieces a removal may take the other one; the
            // result is the same structure.
            if (index >= 0 && index < _pieces.Count && _pieces[index].Equals(expected)) return index;
            for (int i = 0; i < _pieces.Count; i++)
                if (_pieces[i].Equals(expected)) return i;
            return -1;
        }

        private void Commit(List<StructurePiece> next)
        {
            BuildPieceCatalog catalog = BuildPieceCatalog.Default;
            Vector3 anchor = StructurePieces.AnchorOf(next, catalog);
            // The anchor follows the pieces, so removing the origin piece can re-pivot the
            // section.
            if (anchor != Anchor.Value)
            {
                // Re-pivot before the pieces land: the arriving array triggers the rebuild,
                // and the root must already carry this anchor's offset.
                Anchor.Value = anchor;
                AttachAtAnchor();
            }
            Pieces.Value = StructurePieces.Encode(next);
            // A peer whose mirror hook did not run (the host) rebuilds directly; the reference
            // check keeps a value already built from rebuilding twice.
            if (_built != Pieces.Value) Rebuild();
            // Runs even when the rebuild was skipped, since the extent depends on both the pieces
            // and the anchor.
            ApplyExtent();
            NebulaLog.Info($"[structures] {Key}: {next.Count} piece(s), anchor {anchor}");
        }

        /// <summary>Anchors the container a chunk grid spawned: the relative pose is fixed now,
        /// and movement rides the frame from then on.</summary>
        public void AttachAtAnchor()
        {
            Container container = ChunkContainer();
            if (container == null) return;
            // The anchor's absolute position converted into the grid's frame, then expressed
            // relative to the container.
            Vector3 frame = SystemLayout.ToFrame(NebulaChunks.GridFor(Scope),
                StructurePieces.ToAbsolute(Chunk, Anchor.Value));
            Vector3 localPos = container.transform.InverseTransformPoint(frame);
            // The relative rotation undoes the container's world rotation, leaving the section
            // world-aligned at the moment of attaching.
            Quaternion localRot = Quaternion.Inverse(container.transform.rotation);
            Attachment.Attach(container, localPos, localRot, true);
        }

        /// <summary>The save-layer container a chunk grid spawned, by the id its registry
        /// derives — or null on a grid without containers.</summary>
        public Container ChunkContainer()
        {
            RuntimeGrid grid = NebulaChunks.GridFor(Scope);
            return grid == null ? null : ContainerRegistry.FindById(grid.ContainerIdOf(Chunk));
        }

        private void ApplyExtent()
        {
            // Requires an identity as well as authority; without an identity nothing is written.
            if (!HasAuthority || Identity == null) return;
            // A section without pieces clears its extent.
            EnsureDecoded();
            if (StructurePieces.BoundsOf(_pieces, BuildPieceCatalog.Default, out Bounds world))
            {
                // Bounds are made relative to the anchor, matching the root's offset.
                world.center -= Anchor.Value;
                Identity.SetExtent(world);
            }
            else Identity.ClearExtent();
        }
    }
}
