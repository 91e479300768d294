/*
 * Shows one planet's ground map. SetData rebuilds a flat item list from the planet's locations,
 * plus any outposts, contracts and player position the context places on the same planet. The
 * MapCanvas base reads this list through the overridden count, position and label hooks. Draw
 * paints, in order, the relief quad, the grid, the square border, the symbols in three layers, the
 * course diamond, and the hover and selection rings, over a world square spanning ±8192 on both
 * axes. Reliefs are baked to bytes by Task.Run, collected by a 100 ms poll and turned into
 * textures. Those textures sit in a static six-entry cache that all canvases share.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.Serialization;

namespace Tellatia
{
    /// <summary>
    /// Everything on the ground: the planet's locations, its outposts and bounties, and you. Drawn over a shaded relief of the planet and a kilometre grid. Panning and zooming come from <see cref="MapCanvas"/>.
    /// </summary>
    [UxmlElement]
    public partial class PlanetMapCanvas : MapCanvas
    {
        /// <summary>
        /// Resolution of the baked relief, in texels a side.
        /// </summary>
        public const int TerrainSize = 192;

        /// <summary>
        /// Scale from which landable features get a label.
        /// </summary>
        public const float ZoneLabelScale = 0.07f;

        /// <summary>
        /// The current data, compared by reference in SetData to decide whether the planet changed.
        /// </summary>
        PlanetMapData m_Data;
        /// <summary>
        /// Supplies outposts, contracts, your position and the course; it may be null, in which
        /// case only the planet's own locations are listed.
        /// </summary>
        StarMapContext m_Context;

        /// <summary>The relief in use, shared with the static cache.</summary>
        Texture2D m_Terrain;
        /// <summary>
        /// Planet key of the relief this canvas is waiting for or showing; PollTerrain looks up the
        /// bake by this key.
        /// </summary>
        string m_TerrainKey;
        /// <summary>
        /// Handle of the running poll, paused before a new one replaces it and once the bake is
        /// resolved.
        /// </summary>
        IVisualElementScheduledItem m_TerrainPoll;

        /// <summary>How many planets' reliefs stay baked at once.</summary>
        const int TerrainCacheSize = 6;

        public const string YouId = "you";

        /// <summary>
        /// Vertex scratch buffer shared by every instance; DrawTerrain overwrites all four entries
        /// on each call.
        /// </summary>
        static readonly Vertex[] s_Quad = new Vertex[4];
        /// <summary>
        /// Two triangles, 0-1-2 and 2-3-0, covering the quad.
        /// </summary>
        static readonly ushort[] s_QuadIndices = { 0, 1, 2, 2, 3, 0 };

        /// <summary>
        /// Baked relief textures by planet key, bounded by TerrainCacheSize.
        /// </summary>
        static readonly Dictionary<string, Texture2D> s_Terrains = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
        /// <summary>
        /// Cache keys in the order their textures were stored, oldest first. A cache hit in
        /// RequestTerrain does not reorder them.
        /// </summary>
        static readonly List<string> s_TerrainOrder = new List<string>();
        /// <summary>
        /// In-flight bakes by planet key, so canvases asking for the same planet share one task.
        /// </summary>
        static readonly Dictionary<string, Task<byte[]>> s_Baking = new Dictionary<string, Task<byte[]>>(StringComparer.Ordinal);

        readonly List<PlanetMapItem> m_Items = new List<PlanetMapItem>();

        public PlanetMapCanvas()
        {
            AddToClassList("hv-map--planet");
            // Fit later replaces minScale with a value derived from the fitted scale.
            minScale = 0.02f;
            maxScale = 0.9f;
        }

        public PlanetMapData data => m_Data;
        public IReadOnlyList<PlanetMapItem> items => m_Items;
        public PlanetRef planet => m_Data != null ? m_Data.Planet : PlanetRef.None;

        /// <summary>
        /// Swaps the map data. A different planet re-fits; the same planet with a new context (you moved, a contract ticked over) keeps the view and the selection and just redraws.
        /// </summary>
        public void SetData(PlanetMapData data, StarMapContext context)
        {
            // Reference comparison: passing a different PlanetMapData object counts as a change
            // even for the same planet.
            bool planetChanged = data != m_Data;
            // The selection is remembered by id, because indices shift when the list is rebuilt
            // below.
            string selectedId = selectedIndex >= 0 && selectedIndex < m_Items.Count ? m_Items[selectedIndex].Id : null;

            m_Data = data;
            m_Context = context;
            m_Items.Clear();
            if (data != null)
            {
                m_Items.AddRange(data.Locations);
                if (context != null)
                {
                    // Outposts and bounties on this planet join its own locations.
                    foreach (MapTarget o in context.Outposts)
                    {
                        if (o.Planet == data.Planet)
                            m_Items.Add(new PlanetMapItem { Kind = MapItemKind.Outpost, Id = o.Id, Name = o.Name, Position = o.Position });
                    }

                    foreach (MapTarget c in context.Contracts)
                    {
                        if (c.Planet == data.Planet)
                            m_Items.Add(new PlanetMapItem
                            {
                                Kind = MapItemKind.Contract,
                                Id = "contract:" + c.Id,
                                Name = c.Name,
                                Position = c.Position,
                                CourseZone = SystemLayout.FindZoneById(c.ZoneId)
                            });
                    }

                    // The You item is added last, and only when the context has a position on this
                    // planet.
                    if (context.HasPosition && context.Planet == data.Planet)
                        m_Items.Add(new PlanetMapItem { Kind = MapItemKind.You, Id = YouId, Name = "You", Position = context.Position });
                }
            }

            if (planetChanged)
            {
                // A new planet drops the selection, starts or reuses a relief for the new key,
                // then refits the view.
                SetSelected(-1, false);
                RequestTerrain();
                Refit();
            }
            else
                SetSelected(IndexOf(selectedId), false);

            // Redraws in both branches.
            ViewChanged();
        }

        /// <summary>Moves your marker.</summary>
        public void MoveYou(Vector2 position)
        {
            int index = IndexOf(YouId);
            if (index < 0) return;
            // Changes the item in place; the list keeps the same entries and order.
            m_Items[index].Position = position;
            ViewChanged();
        }

        public int IndexOf(string id)
        {
            // A null or empty id finds nothing; among duplicate ids the first one wins.
            if (string.IsNullOrEmpty(id)) return -1;
            for (int i = 0; i < m_Items.Count; i++)
                if (m_Items[i].Id == id) return i;
            return -1;
        }

        /// <summary>Same, by landing zone id.</summary>
        public int IndexOfZone(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId)) return -1;
            for (int i = 0; i < m_Items.Count; i++)
                if (m_Items[i].Zone != null && m_Items[i].Zone.Id == zoneId) return i;
            return -1;
        }

        public PlanetMapItem ItemAt(int index) =>
            index >= 0 && index < m_Items.Count ? m_Items[index] : null;

        /// <summary>Centres on one world point, zooming in to a readable scale if needed.</summary>
        public void FocusOn(Vector2 world, bool animate)
        {
            // Only zooms in. A current scale of 0.05 becomes 0.12, while 0.3 is kept.
            float target = Mathf.Max(scale, 0.12f);
            SetView(world, target, animate);
        }

        protected override int ItemCount => m_Items.Count;

        protected override Vector2 ItemWorld(int index) => m_Items[index].Position;

        protected override void Fit(Rect rect)
        {
            // Half-width of the world square in world units, the same value Draw and BakeShade
            // use.
            float extent = 8192f;
            // Fit the whole terrain with a little margin and never zoom out much past that; when you are on this planet, centre on you as far as the edge allows.
            m_TargetScale = Mathf.Clamp(Mathf.Min(rect.width, rect.height) * 0.94f / (extent * 2f), minScale, maxScale);
            // Lets you zoom out only 20% past the fit. In the example above minScale becomes about
            // 0.0275.
            minScale = m_TargetScale * 0.8f;
            m_TargetCenter = Vector2.zero;

            if (m_Context != null && m_Data != null && m_Context.HasPosition && m_Context.Planet == m_Data.Planet)
            {
                // How far the centre may move before the view shows past the edge. At 0.0344 with
                // a 600 pixel short side, 300 / 0.0344 exceeds 8192, so pan is 0 and the view
                // stays centred. At 0.12 the limit is 8192 − 2500 = 5692.
                float pan = Mathf.Max(0f, extent - Mathf.Min(rect.width, rect.height) * 0.5f / m_TargetScale);
                m_TargetCenter = new Vector2(Mathf.Clamp(m_Context.Position.x, -pan, pan), Mathf.Clamp(m_Context.Position.y, -pan, pan));
            }
        }

        /// <summary>
        /// Ranks labels: selection 1003, hover 1002, course 950, contract 900, town 800, landing
        /// zone 700, outpost 650, and landable features 300. You, and the cases the comment below
        /// calls unlabelled, get -1.
        /// </summary>
        protected override int LabelPriority(int index)
        {
            PlanetMapItem it = m_Items[index];
            if (index == selectedIndex) return 1003;
            if (index == hoveredIndex) return 1002;
            if (IsCourse(it)) return 950;  // Where you are going outranks everything but selection and hover.
            switch (it.Kind)
            {
                case MapItemKind.You: return -1;
                case MapItemKind.Contract: return 900;
                case MapItemKind.Town: return 800;
                case MapItemKind.Outpost: return 650;
                case MapItemKind.LandingZone: return 700;
                default:
                    // Other features are labelled only when landable, and only from close in.
                    if (!it.Landable) return -1;
                    // Landable features get a label only at scale 0.07 or above.
                    return scale >= ZoneLabelScale ? 300 : -1;
            }
        }

        protected override string LabelText(int index) => m_Items[index].Name;

        protected override string LabelModifier(int index)
        {
            PlanetMapItem it = m_Items[index];
            // Accented labels go to the selection, contracts, towns and the course target.
            if (index == selectedIndex || it.Kind == MapItemKind.Contract || it.Kind == MapItemKind.Town || IsCourse(it)) return labelAccentUssClassName;
            if (!it.Landable && it.Kind != MapItemKind.Outpost && it.Kind != MapItemKind.LandingZone) return labelDimUssClassName;  // Raw features you cannot fly to.
            return null;
        }

        // Clear of the symbol: further for the selection, a bounty and your course, which carry larger marks.
        protected override float LabelOffset(int index)
        {
            if (index == selectedIndex) return 20;
            // Offset in pixels: 20 for the selection, 16 for a contract or the course, 13
            // otherwise.
            return (m_Items[index].Kind == MapItemKind.Contract || IsCourse(m_Items[index])) ? 16 : 13;
        }

        /// <summary>
        /// True only for items with a zone whose id matches a zone-kind course in the context.
        /// </summary>
        bool IsCourse(PlanetMapItem it) =>
            it.Zone != null && m_Context != null && m_Context.Course.Kind == DestinationKind.Zone && m_Context.Course.Key == it.Zone.Id;

        protected override void Draw(MeshGenerationContext context, Painter2D p)
        {
            // With no data, nothing is drawn at all, not even the grid.
            if (m_Data == null) return;

            float extent = 8192f;
            Vector2 bottomLeft = WorldToScreen(new Vector2(-extent, -extent));
            Vector2 topRight = WorldToScreen(new Vector2(extent, extent));
            // MinMaxRect takes topRight.y as the minimum, so this code expects world +y to map
            // upward on screen, where screen y is smaller.
            Rect area = Rect.MinMaxRect(bottomLeft.x, topRight.y, topRight.x, bottomLeft.y);
            if (m_Terrain != null)
                DrawTerrain(context, area);

            // Kilometre grid, every other line dropped when they would crowd.
            float step = scale * 1000f >= 28f ? 1000f : 2000f;
            Color gridInk = Ink[0];
            Rect view = contentRect;
            // Lines start one step in from the edge because the border is drawn separately. Lines
            // off the view are skipped, and each segment is clipped to both the terrain area and
            // the view.
            for (float x = -extent + step; x < extent; x += step)
            {
                float sx = WorldToScreen(new Vector2(x, 0f)).x;
                if (sx < view.xMin || sx > view.xMax) continue;
                Line(p, new Vector2(sx, Mathf.Max(area.yMin, view.yMin)), new Vector2(sx, Mathf.Min(area.yMax, view.yMax)), gridInk, 1f);
            }
            for (float y = -extent + step; y < extent; y += step)
            {
                float sy = WorldToScreen(new Vector2(0f, y)).y;
                if (sy < view.yMin || sy > view.yMax) continue;
                Line(p, new Vector2(Mathf.Max(area.xMin, view.xMin), sy), new Vector2(Mathf.Min(area.xMax, view.xMax), sy), gridInk, 1f);
            }

            // Square border around the whole terrain.
            p.strokeColor = Ink[4];
            p.lineWidth = 1f;
            p.BeginPath();
            p.MoveTo(new Vector2(area.xMin, area.yMin));
            p.LineTo(new Vector2(area.xMax, area.yMin));
            p.LineTo(new Vector2(area.xMax, area.yMax));
            p.LineTo(new Vector2(area.xMin, area.yMax));
            p.ClosePath();
            p.Stroke();

            Color well = Ink[9];
            // Three passes so that lower layers are covered by higher ones. Symbols more than 16
            // pixels outside the view are skipped.
            for (int layer = 0; layer < 3; layer++)
            {
                for (int i = 0; i < m_Items.Count; i++)
                {
                    PlanetMapItem it = m_Items[i];
                    if (Layer(it) != layer) continue;
                    Vector2 pos = WorldToScreen(it.Position);
                    if (pos.x < view.xMin - 16f || pos.x > view.xMax + 16f || pos.y < view.yMin - 16f || pos.y > view.yMax + 16f) continue;
                    MapShapes.Draw(p, it.Kind, pos, InkOf(it), well, 1f);
                }
            }

            // Only the first course item gets the 13 pixel diamond, outline only, since its fill
            // is transparent.
            for (int i = 0; i < m_Items.Count; i++)
            {
                if (IsCourse(m_Items[i]))
                {
                    Diamond(p, WorldToScreen(m_Items[i].Position), 13f, default(Color), Ink[2], 1.5f);
                    break;
                }
            }

            // Skipped when the hovered item is also selected, since the selection ring marks it.
            if (hoveredIndex >= 0 && hoveredIndex != selectedIndex)
                Ring(p, WorldToScreen(m_Items[hoveredIndex].Position), 14f, Ink[7], 1f);

            if (selectedIndex >= 0)
            {
                // As SelectionT runs from 0 to 1, the ring closes from 24 to 15 pixels and its
                // colour is passed through Alpha with t.
                float t = SelectionT;
                Ring(p, WorldToScreen(m_Items[selectedIndex].Position), Mathf.Lerp(24f, 15f, t), Alpha(Ink[3], t), 1.5f);
            }
        }

        // Unlandable features underneath, landable ones over them, everything else on top.
        static int Layer(PlanetMapItem it)
        {
            switch (it.Kind)
            {
                case MapItemKind.ScavCamp:
                case MapItemKind.Derelict:
                case MapItemKind.CrashSite:
                case MapItemKind.LandingZone:
                    // ScavCamp, Derelict and CrashSite go to layer 0 when unlandable and 1 when
                    // landable; LandingZone is always 1, and every other kind is 2.
                    return !it.Landable && it.Kind != MapItemKind.LandingZone ? 0 : 1;
                default:
                    return 2;
            }
        }

        Color InkOf(PlanetMapItem it)
        {
            switch (it.Kind)
            {
                case MapItemKind.You: return Ink[3];
                case MapItemKind.Contract: return Ink[3];
                case MapItemKind.Outpost: return Ink[6];
                case MapItemKind.Town:
                case MapItemKind.LandingZone: return Ink[2];
                default:
                    // Other kinds get Ink[2] when landable and Ink[7] otherwise.
                    return it.Landable ? Ink[2] : Ink[7];
            }
        }

        // ---------------------------------------------------------------- terrain relief

        void DrawTerrain(MeshGenerationContext context, Rect area)
        {
            // The texture is white with the shade in alpha, so this tint sets the relief's colour.
            Color32 tint = Ink[16];
            float z = Vertex.nearZ;
            // Uv v = 0 goes at area.yMax, the bottom of the screen, where texture row 0 lies; row
            // 0 is the baked row at world y = -8192.
            s_Quad[0] = new Vertex { position = new Vector3(area.xMin, area.yMax, z), tint = tint, uv = new Vector2(0f, 0f) };
            s_Quad[1] = new Vertex { position = new Vector3(area.xMin, area.yMin, z), tint = tint, uv = new Vector2(0f, 1f) };
            s_Quad[2] = new Vertex { position = new Vector3(area.xMax, area.yMin, z), tint = tint, uv = new Vector2(1f, 1f) };
            s_Quad[3] = new Vertex { position = new Vector3(area.xMax, area.yMax, z), tint = tint, uv = new Vector2(1f, 0f) };
            // One quad, four vertices and six indices, sampling the relief texture.
            MeshWriteData mesh = context.Allocate(4, 6, m_Terrain);
            mesh.SetAllVertices(s_Quad);
            mesh.SetAllIndices(s_QuadIndices);
        }

        /// <summary>
        /// Uses the cached relief for this planet, or starts a background bake and polls for its result.
        /// </summary>
        void RequestTerrain()
        {
            // Clears the old relief first, so nothing from the previous planet is drawn while a
            // new one bakes.
            m_Terrain = null;
            m_TerrainKey = m_Data != null ? m_Data.Planet.Key : null;
            if (m_TerrainKey == null) return;

            // The null check also rejects a cached texture that has since been destroyed.
            if (s_Terrains.TryGetValue(m_TerrainKey, out Texture2D cached) && cached != null)
            {
                m_Terrain = cached;
                return;
            }

            // Starts a bake only if none is running for this key.
            if (!s_Baking.ContainsKey(m_TerrainKey))
            {
                // The lambda captures a local copy, not the field, which can change before the
                // task runs.
                string key = m_TerrainKey;
                s_Baking[key] = Task.Run(() => BakeShade(key, TerrainSize));
            }

            m_TerrainPoll?.Pause();
            // Checks for the result every 100 ms until PollTerrain pauses it.
            m_TerrainPoll = schedule.Execute(PollTerrain).Every(100);
        }

        void PollTerrain()
        {
            // The key is absent when another canvas or BakeTerrainNow has already taken the
            // result.
            if (m_TerrainKey == null || !s_Baking.TryGetValue(m_TerrainKey, out Task<byte[]> bake))
            {
                m_TerrainPoll?.Pause();  // Nothing left to wait for.
                // Another canvas may have finished the same bake and stored the texture already.
                if (m_TerrainKey != null && s_Terrains.TryGetValue(m_TerrainKey, out Texture2D baked) && baked != null)
                {
                    m_Terrain = baked;
                    ViewChanged();
                }
                return;
            }
            if (!bake.IsCompleted) return;

            m_TerrainPoll?.Pause();
            // The entry is removed before the outcome is checked, so a failed bake leaves nothing
            // behind and the next RequestTerrain for the planet starts a fresh one.
            s_Baking.Remove(m_TerrainKey);
            if (bake.IsFaulted || bake.Result == null)
            {
                if (bake.Exception != null) Debug.LogException(bake.Exception);
                return;
            }

            // The texture is built here, in the scheduler callback, from the bytes the task
            // produced.
            m_Terrain = StoreTerrain(m_TerrainKey, bake.Result, TerrainSize);
            ViewChanged();
        }

        /// <summary>
        /// Bakes the relief on this thread instead of waiting for the background bake.
        /// </summary>
        public void BakeTerrainNow()
        {
            // Does nothing without a key or when a relief is already shown.
            if (m_TerrainKey == null || m_Terrain != null) return;
            m_Terrain = StoreTerrain(m_TerrainKey, BakeShade(m_TerrainKey, TerrainSize), TerrainSize);
            // Dropping the pending entry sends other canvases polling this key to the branch that
            // picks up the stored texture.
            s_Baking.Remove(m_TerrainKey);
            ViewChanged();
        }

        static Texture2D StoreTerrain(string key, byte[] alpha, int size)
        {
            // Alpha must hold at least size × size bytes, one per texel.
            Color32[] pixels = new Color32[size * size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, alpha[i]);

            // A linear texture without mipmaps, clamped and bilinear, not saved with the scene.
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false, true)
            {
                name = "Star map terrain " + key,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.DontSave
            };
            tex.SetPixels32(pixels);
            // Uploads the pixels and marks the texture no longer readable.
            tex.Apply(false, true);

            s_Terrains[key] = tex;
            s_TerrainOrder.Remove(key);
            s_TerrainOrder.Add(key);
            // Storing a seventh key destroys and drops the texture stored earliest.
            while (s_TerrainOrder.Count > TerrainCacheSize)
            {
                string oldest = s_TerrainOrder[0];
                s_TerrainOrder.RemoveAt(0);
                if (s_Terrains.TryGetValue(oldest, out Texture2D old) && old != null)
                    UnityEngine.Object.DestroyImmediate(old);
                s_Terrains.Remove(oldest);
            }

            return tex;
        }

        /// <summary>
        /// Samples the planet's height field, softens it twice, and turns slope and height into one byte of shade per texel.
        /// </summary>
        public static byte[] BakeShade(string planetKey, int size)
        {
            float extent = 8192f;
            // Spacing that puts the first and last samples exactly on the edges: 16384 / 191 ≈
            // 85.78 world units per texel at size 192.
            float cell = extent * 2f / (size - 1);
            float[] heights = new float[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                    heights[y * size + x] = SystemLayout.Height(planetKey, -extent + x * cell, -extent + y * cell);

            // Two 3×3 box blurs in a row.
            heights = Blur(Blur(heights, size), size);

            float min = float.MaxValue;
            float max = float.MinValue;
            foreach (float h in heights)
            {
                if (h < min) min = h;
                if (h > max) max = h;
            }
            // A range of at least 1 keeps a flat field from dividing by zero.
            float range = Mathf.Max(1f, max - min);

            byte[] shade = new byte[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Central differences over two cells. At the edges the clamped index repeats
                    // the centre, which halves the difference.
                    float dx = (heights[y * size + Mathf.Min(x + 1, size - 1)] - heights[y * size + Mathf.Max(x - 1, 0)]) / (2f * cell);
                    float dy = (heights[Mathf.Min(y + 1, size - 1) * size + x] - heights[Mathf.Max(y - 1, 0) * size + x]) / (2f * cell);
                    // Terrain falling toward +x or rising toward +y brightens. For example dx =
                    // 0.1, dy = 0 gives 0.5 − 0.22 = 0.28.
                    float light = Mathf.Clamp01(0.5f + (-dx + dy) * 2.2f);
                    float height = (heights[y * size + x] - min) / range;
                    // Shade is 70% slope lighting and 30% normalised height.
                    float value = Mathf.Clamp01(light * 0.7f + height * 0.3f);
                    shade[y * size + x] = (byte)Mathf.RoundToInt(value * 255f);
                }
            }
            return shade;
        }

        static float[] Blur(float[] h, int size)
        {
            // Averages each cell with its in-bounds neighbours: 9 cells inside, 6 on an edge, 4 in
            // a corner, so count is never zero.
            float[] result = new float[h.Length];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float sum = 0f;
                    int count = 0;
                    for (int oy = -1; oy <= 1; oy++)
                    {
                        for (int ox = -1; ox <= 1; ox++)
                        {
                            int sx = x + ox;
                            int sy = y + oy;
                            if (sx >= 0 && sy >= 0 && sx < size && sy < size)
                            {
                                sum += h[sy * size + sx];
                                count++;
                            }
                        }
                    }
                    result[y * size + x] = sum / count;
                }
            }
            return result;
        }
    }
}
