/*
 * Four helpers for the pilot's on-screen feedback, which share no state with one another.
 * PickupFeed merges item gains into a few short-lived lines, and InventoryWatch turns successive
 * inventory snapshots into gains by comparing per-item totals. PilotHud builds its resources on
 * first Show: a render texture, a UI Toolkit panel that draws into it, and a quad in front of the
 * eye that carries it. It then fades the quad in LateUpdate and parks it once it is fully hidden.
 * RecipeCard fills named elements of a recipe layout and skips the rebuild when its input key has
 * not changed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using Tellatia.UI;

namespace Tellatia
{
    /// <summary>A small pile of recent pickup totals, at most three lines.</summary>
    public sealed class PickupFeed
    {
        /// <summary>
        /// Beyond this many lines, the oldest are dropped.
        /// </summary>
        public const int MaxLines = 3;
        /// <summary>
        /// A line keeps absorbing gains of its item only while its last gain is at most this many
        /// seconds old, and Expire drops lines older than this.
        /// </summary>
        public const float HoldSeconds = 2.5f;

        public struct Line
        {
            /// <summary>
            /// Handed out once and kept when later gains merge in, so a caller can tell a grown
            /// line from a new one.
            /// </summary>
            public int Serial;
            public string ItemId;
            public int Count;
            /// <summary>
            /// Time of the most recent merged gain, on the same clock as the now passed to Add and
            /// Expire.
            /// </summary>
            public float LastGain;
        }

        readonly List<Line> _lines = new List<Line>();
        int _nextSerial = 1;

        public IReadOnlyList<Line> Lines => _lines;

        /// <summary>Folds a gain into the visible total for that item, opening at most three lines.</summary>
        public int Add(string itemId, int count, float now)
        {
            // Null or empty ids and non-positive counts are ignored and return 0, which no line
            // ever has because serials start at 1.
            if (string.IsNullOrEmpty(itemId) || count <= 0) return 0;

            for (int i = 0; i < _lines.Count; i++)
            {
                Line line = _lines[i];
                // Only a line for the same item that is still within HoldSeconds takes the gain;
                // e.g. a line last fed at 10.0 takes a gain at 12.5 (gap 2.5, not over) but not
                // one at 12.6, which opens a new line.
                if (line.ItemId != itemId || now - line.LastGain > HoldSeconds) continue;

                line.Count += count;
                line.LastGain = now;
                // Line is a struct, so the modified copy has to be written back into the list.
                _lines[i] = line;
                return line.Serial;
            }

            Line added = new Line { Serial = _nextSerial++, ItemId = itemId, Count = count, LastGain = now };
            // New lines go at the end, so trimming from index 0 drops the oldest; a fourth
            // distinct item pushes out the first.
            _lines.Add(added);
            while (_lines.Count > MaxLines) _lines.RemoveAt(0);
            return added.Serial;
        }

        /// <summary>
        /// Returns how many lines were removed; without it, stale lines stay until Add trims them.
        /// </summary>
        public int Expire(float now) => _lines.RemoveAll(l => now - l.LastGain > HoldSeconds);
        public void Clear() => _lines.Clear();
    }

    /// <summary>Turns inventory changes into gains, ignoring both removals and the first observation.</summary>
    public sealed class InventoryWatch
    {
        /// <summary>
        /// Per-item totals from the previous Observe, summed across stacks.
        /// </summary>
        readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        /// <summary>
        /// Scratch map for the current totals, cleared on each call rather than reallocated.
        /// </summary>
        readonly Dictionary<string, int> _next = new Dictionary<string, int>();
        bool _primed;

        public bool Primed => _primed;

        /// <summary>
        /// Forgets the baseline, so the next Observe only primes and reports nothing.
        /// </summary>
        public void Reset()
        {
            _counts.Clear();
            _primed = false;
        }

        /// <summary>
        /// Fills gains with each item whose total grew since the previous call and returns their
        /// number. The first call after construction or Reset only records totals, so the initial
        /// contents are not reported as gains.
        /// </summary>
        public int Observe(IReadOnlyList<ItemStack> stacks, List<KeyValuePair<string, int>> gains)
        {
            // gains is the caller's list and is cleared first, so entries never carry over from an
            // earlier call.
            gains.Clear();
            _next.Clear();

            if (stacks != null)
                for (int i = 0; i < stacks.Count; i++)
                {
                    ItemStack stack = stacks[i];
                    // Stacks with no id or a non-positive count add nothing to the totals.
                    if (string.IsNullOrEmpty(stack.ItemId) || stack.Count <= 0) continue;
                    _next.TryGetValue(stack.ItemId, out int so);
                    // Several stacks of one item are summed; e.g. stacks of 4 and 3 give a total
                    // of 7.
                    _next[stack.ItemId] = so + stack.Count;
                }

            // Walks stacks rather than _next, so gains come out in stack order. An item with no
            // earlier total reads before as 0 and reports its whole count, while shrinking totals
            // are never reported.
            if (_primed && stacks != null)
                for (int i = 0; i < stacks.Count; i++)
                {
                    string id = stacks[i].ItemId;
                    if (string.IsNullOrEmpty(id) || !_next.TryGetValue(id, out int now)) continue;
                    _counts.TryGetValue(id, out int before);
                    // Contains keeps an item that spans several stacks to one entry; e.g. a
                    // previous total of 5 and now 4 + 3 gives a single gain of 2.
                    if (now > before && !Contains(gains, id)) gains.Add(new KeyValuePair<string, int>(id, now - before));
                }

            _counts.Clear();
            // The current totals become the baseline; an item that vanished drops out and counts
            // from 0 if it returns.
            foreach (KeyValuePair<string, int> pair in _next) _counts[pair.Key] = pair.Value;
            _primed = true;
            return gains.Count;
        }

        static bool Contains(List<KeyValuePair<string, int>> gains, string id)
        {
            for (int i = 0; i < gains.Count; i++)
                if (gains[i].Key == id) return true;
            return false;
        }
    }

    /// <summary>
    /// The local pilot's HUD, rendered into a texture and shown on a quad parented to their eye,
    /// so it turns with them. It fades in when shown and out when hidden.
    /// </summary>
    public sealed class PilotHud : MonoBehaviour
    {
        /// <summary>
        /// Render texture size in pixels, a 16:9 ratio that the quad's height follows.
        /// </summary>
        public const int Width = 2400;
        public const int Height = 1350;
        /// <summary>
        /// Distance in units from the eye to the quad along the eye's forward axis.
        /// </summary>
        public const float Distance = 1.6f;
        public const float HalfWidthDegrees = 38f;
        public const float FadeInSeconds = 0.26f;
        public const float FadeOutSeconds = 0.18f;

        /// <summary>
        /// Handed to the view on every Show; its Focal is set once from the static geometry below.
        /// </summary>
        public HoloHudState State { get; } = new HoloHudState { Focal = Focal };
        RenderTexture _texture;
        PanelSettings _panel;
        UIDocument _document;
        GameObject _host;
        HoloHud _view;
        GameObject _quad;
        Material _material;
        bool _shown;
        /// <summary>
        /// Runs linearly from 0 to 1; LateUpdate shapes it before passing it to the material.
        /// </summary>
        float _fade;

        /// <summary>Width of the quad, which spans HalfWidthDegrees either side of the eye at Distance.</summary>
        public static float QuadWidth => 2f * Distance * Mathf.Tan(HalfWidthDegrees * Mathf.Deg2Rad);

        /// <summary>Focal length in pixels, for a view from the quad's distance.</summary>
        public static float Focal => Width * Distance / QuadWidth;

        public bool Shown => _shown;
        public RenderTexture Texture => _texture;

        /// <summary>
        /// Creates the texture, panel, document, view and quad together and returns whether they
        /// exist. It returns false without building anything when the HoloHud shader is missing
        /// from Resources or no template is given.
        /// </summary>
        bool Ensure(PanelSettings template)
        {
            // Both the quad and the view must still exist; if either has been destroyed,
            // everything is rebuilt.
            if (_quad != null && _view != null) return true;

            Shader shader = Resources.Load<Shader>("HoloHud");
            if (shader == null || template == null) return false;

            // Anything left from an earlier build, such as when the eye the quad hung from was
            // destroyed, is released before it is rebuilt.
            Release();

            // No depth buffer; mips are generated automatically each time the panel renders into
            // it.
            _texture = new RenderTexture(Width, Height, 0, RenderTextureFormat.ARGB32)
            {
                name = "Pilot HUD",
                useMipMap = true,
                autoGenerateMips = true
            };
            _texture.Create();

            _panel = ScriptableObject.CreateInstance<PanelSettings>();
            _panel.name = "Pilot HUD panel";
            // Only theme and text settings come from the template; the rest is set here so the
            // panel draws at one pixel per texture pixel, cleared to transparent.
            _panel.themeStyleSheet = template.themeStyleSheet;
            _panel.textSettings = template.textSettings;
            _panel.targetTexture = _texture;
            _panel.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panel.scale = 1f;
            _panel.clearColor = true;
            _panel.colorClearValue = Color.clear;
            _panel.sortingOrder = -100;

            // The host starts inactive so the UIDocument is enabled only after its panel settings
            // are assigned.
            _host = new GameObject("Pilot HUD panel");
            _host.SetActive(false);
            _document = _host.AddComponent<UIDocument>();
            _document.panelSettings = _panel;
            _host.SetActive(true);

            _view = new HoloHud();
            _document.rootVisualElement.Add(_view);

            _quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            _quad.name = "Pilot HUD";
            // With the collider gone, the quad takes no part in physics or raycasts in front of
            // the eye.
            Destroy(_quad.GetComponent<Collider>());
            MeshRenderer renderer = _quad.GetComponent<MeshRenderer>();
            _material = new Material(shader) { name = "Pilot HUD" };
            _material.mainTexture = _texture;
            renderer.sharedMaterial = _material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // Stays inactive until Show turns it on.
            _quad.SetActive(false);
            return true;
        }

        /// <summary>Shows it, parented to the player's eye. Safe to call every frame.</summary>
        public void Show(Transform eye, PanelSettings template)
        {
            // Does nothing without an eye or while the resources cannot be built, so later calls
            // keep retrying.
            if (eye == null || !Ensure(template)) return;

            // Reparenting and placement happen only when the eye changes, including after
            // LateUpdate has parked the quad under this object.
            if (_quad.transform.parent != eye)
            {
                _quad.transform.SetParent(eye, false);
                _quad.transform.localPosition = new Vector3(0f, 0f, Distance);
                _quad.transform.localRotation = Quaternion.identity;
                // Width is 2·1.6·tan 38° ≈ 2.5 and height is 2.5·1350/2400 ≈ 1.41, so the texture
                // is not stretched; Focal then comes to about 2400·1.6/2.5 ≈ 1536 pixels.
                _quad.transform.localScale = new Vector3(QuadWidth, QuadWidth * Height / (float)Width, 1f);
            }

            // Only the change from hidden turns the quad and view on; the fade itself runs in
            // LateUpdate.
            if (!_shown)
            {
                _shown = true;
                _quad.SetActive(true);
                _view.style.display = DisplayStyle.Flex;
            }

            // The view receives the current State on every call.
            _view.SetState(State);
        }

        /// <summary>
        /// Only clears the flag; LateUpdate fades the quad out and then deactivates it.
        /// </summary>
        public void Hide() => _shown = false;

        void LateUpdate()
        {
            if (_quad == null || _material == null) return;

            // Unscaled time keeps the fade running whatever the time scale is. The speed covers
            // the full 0-to-1 range in FadeInSeconds when showing and in FadeOutSeconds when
            // hiding.
            float speed = Time.unscaledDeltaTime / (_shown ? FadeInSeconds : FadeOutSeconds);
            _fade = Mathf.MoveTowards(_fade, _shown ? 1f : 0f, speed);
            // Ease-out cubic when appearing and ease-in cubic when leaving; e.g. a _fade of 0.5
            // gives 0.875 while showing but 0.125 while hiding.
            float shaped = _shown ? 1f - Mathf.Pow(1f - _fade, 3f) : _fade * _fade * _fade;
            _material.SetFloat("_Fade", shaped);

            // Proceeds only once the quad is hidden, fully faded and still active, so the parking
            // below runs once rather than every frame.
            if (_shown || _fade > 0f || !_quad.activeSelf) return;
            _quad.SetActive(false);
            // Parked under this object so it stops following the eye; Show reparents it the next
            // time.
            _quad.transform.SetParent(transform, false);
            if (_view != null) _view.style.display = DisplayStyle.None;
        }

        void OnDestroy() => Release();

        /// <summary>
        /// Destroys what Ensure created; the texture's GPU memory is released before the texture
        /// object is destroyed.
        /// </summary>
        void Release()
        {
            if (_quad != null) Destroy(_quad);
            if (_host != null) Destroy(_host);
            if (_material != null) Destroy(_material);
            if (_panel != null) Destroy(_panel);
            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }
        }
    }

    /// <summary>
    /// A recipe's name, inputs and outputs. Rebuilds only when what it shows changes, and its
    /// glyph only when the blueprint does.
    /// </summary>
    public sealed class RecipeCard
    {
        readonly VisualElement _icon;
        readonly VisualElement _needs;
        readonly VisualElement _makes;
        readonly CapsLabel _title;
        readonly Label _subtitle;
        readonly Label _text;
        /// <summary>
        /// Key of what was last drawn; see Show.
        /// </summary>
        string _shown;
        /// <summary>
        /// Blueprint id that the current glyph was built for.
        /// </summary>
        string _iconFor;
        readonly List<CraftRules.InputStatus> _status = new List<CraftRules.InputStatus>();

        /// <summary>
        /// Elements are found by prefix plus a fixed suffix. Missing ones stay null and are
        /// skipped, but without a title Show does nothing.
        /// </summary>
        public RecipeCard(VisualElement root, string prefix)
        {
            _title = root.Q<CapsLabel>(prefix + "-title");
            _subtitle = root.Q<Label>(prefix + "-subtitle");
            _text = root.Q<Label>(prefix + "-text");
            _icon = root.Q(prefix + "-icon");
            _needs = root.Q(prefix + "-needs");
            _makes = root.Q(prefix + "-makes");
        }

        /// <param name="input">What the player could take the inputs from. Null shows them as needed.</param>
        public void Show(BlueprintDefinition blueprint, ItemStorage input = null, int times = 1)
        {
            if (blueprint == null || _title == null) return;
            ItemDefinition product = blueprint.Product;
            // Fills _status with each input's have and need for the given number of crafts.
            CraftRules.Inputs(blueprint, input, times, _status);

            // The key joins blueprint id, times, whether an input store was given, and each
            // input's Have; e.g. id forge, times 2 and one input held at 5 give forge|2|True|5.
            var shown = new System.Text.StringBuilder(blueprint.Id).Append('|').Append(times).Append('|').Append(input != null);
            foreach (CraftRules.InputStatus status in _status) shown.Append('|').Append(status.Have);
            string key = shown.ToString();
            // When the key is unchanged all UI work is skipped, so calling Show every frame costs
            // only the key build.
            if (key == _shown) return;
            _shown = key;

            _title.text = Crafting.NameOf(blueprint);
            if (_subtitle != null)
                _subtitle.text = product != null ? InventoryPage.CategoryName(product.Category) : "";
            if (_text != null) _text.text = product != null ? product.Description : blueprint.Description;

            if (_icon != null && _iconFor != blueprint.Id)
            {
                _iconFor = blueprint.Id;
                _icon.Clear();
                // Blueprints without a product get the glyph for the default category.
                _icon.Add(Glyphs.Create(Glyphs.ForCategory(product != null ? (UI.ItemCategory)product.Category : default(UI.ItemCategory))));
            }

            _needs?.Clear();
            // With an input store, each line shows have against need and is flagged short when
            // Enough is false; without one, only the need is shown and nothing is flagged.
            if (_needs != null)
                foreach (CraftRules.InputStatus status in _status)
                    _needs.Add(Line(status.Item.DisplayName, input != null ? CraftText.HaveNeed(status.Have, status.Need) : CraftText.Count(status.Need), input != null && !status.Enough));

            _makes?.Clear();
            // Output quantities scale by times with a floor of 1; e.g. quantity 2 shows 6 at times
            // 3, and 2 at times 0.
            if (_makes != null)
                foreach (RecipeLine output in blueprint.Outputs)
                    if (output != null && output.Item != null)
                        _makes.Add(Line(output.Item.DisplayName, CraftText.Count(output.Quantity * Math.Max(1, times)), false));
        }

        /// <summary>
        /// One name-and-figure row; shortOf toggles the short modifier class.
        /// </summary>
        static VisualElement Line(string name, string figure, bool shortOf)
        {
            var row = new VisualElement();
            row.AddToClassList("hv-tooltip__stat");
            row.EnableInClassList("hv-recipe__line--short", shortOf);

            // Rich text is off so the item name is shown literally.
            var label = new Label(name) { enableRichText = false };
            label.AddToClassList("hv-recipe__item");
            row.Add(label);

            var value = new Label(figure);
            value.AddToClassList("hv-tooltip__stat-value");
            row.Add(value);
            return row;
        }
    }
}
