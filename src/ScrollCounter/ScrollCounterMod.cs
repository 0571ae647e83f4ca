/*
 * Puts a scroll icon and a count in the bottom-right corner of the map's UI, above the
 * collected-scrolls panel, and keeps track of which chest events have played out.
 * OnInitializeMelon creates the preferences and, if the menu assembly is loaded, registers its
 * page. After that, OnUpdate runs the work four times a second. EnsureUi finds the map's root
 * canvas, BuildCounter creates the counter on it, and PlaceCounter scales and positions it from
 * the preferences. FindEvents collects the level's artifact events once. OnNewChest then assigns
 * each new chest to an event, using WindowOpen, RepeatCycle and Eligible to judge timing and the
 * host's outcome. LiveCounter lets the menu page show and place the same counter while it is open.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ScrollCounter
{
    public partial class ScrollCounterMod : MelonMod
    {
        internal static MelonLoader.MelonLogger.Instance Log;
        /// <summary>
        /// These preference entries are created in OnInitializeMelon and stay null until it runs,
        /// so nothing may read them before that.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<bool> Enabled;
        internal static MelonLoader.MelonPreferences_Entry<bool> HideWhenNone;
        internal static MelonLoader.MelonPreferences_Entry<bool> ShowExact;
        /// <summary>
        /// The validators clamp Size to 0.5–2, OffsetX to -5000–0 and OffsetY to ±2000.
        /// </summary>
        internal static MelonLoader.MelonPreferences_Entry<float> Size, OffsetX, OffsetY;

        /// <summary>
        /// The polling period is in unscaled seconds, so pausing or slowing game time does not stop
        /// the counter from updating.
        /// </summary>
        private const float CheckEvery = 0.25f;
        /// <summary>
        /// The counter's root stays null, or is a destroyed native object, until EnsureUi builds it
        /// on the map canvas.
        /// </summary>
        private RectTransform _root;
        /// <summary>
        /// This may stay null when the canvas has no "Artifacts_Panel", and PlaceCounter then uses
        /// the fixed AboveBar height.
        /// </summary>
        private RectTransform _scrolls;
        /// <summary>
        /// Set in OnInitializeMelon so that the static LiveCounter can reach the running mod.
        /// </summary>
        private static ScrollCounterMod _instance;
        /// <summary>
        /// Until this unscaled time, Show(false) is ignored. Each LiveCounter call pushes it 0.3 s
        /// ahead, so the counter can be hidden again once the page stops calling.
        /// </summary>
        private static float _editingUntil;

        // the counter as the map shows it too, visible while the page is open so the mover is placed on what players see
        internal static RectTransform LiveCounter()
        {
            var m = _instance;
            if (m == null || !m.EnsureUi()) return null;
            _editingUntil = Time.unscaledTime + 0.3f;
            m.Show(true);
            // An empty count would leave only the icon to move, so "0" stands in until a real
            // count is written.
            if (string.IsNullOrEmpty(m._text.text)) m._text.text = "0";
            // The counter is placed with the current Size and offsets on every call, so changes
            // made in the page show at once.
            PlaceCounter(m._root, m._scrolls);
            return m._root;
        }
        private TMP_Text _text;
        private Image _icon;
        /// <summary>
        /// This is the unscaled time before which KeepIcon will not search the loaded sprites
        /// again.
        /// </summary>
        private static float _nextIconTry;
        private const string ScrollIconName = "ui_ping_artifact";

        // the map icon (ui_ping_artifact) from the loaded resources; falls back to the one recorded by the menu page
        internal static Sprite ScrollIcon()
        {
            // FindSprite scans every loaded sprite, and the menu's recorded icon is only asked for
            // when that scan fails and the menu assembly is present.
            Sprite s = FindSprite(ScrollIconName);
            if (s == null && _hasMenu) s = MenuPage.RecordedScrollIcon();
            return s;
        }

        // retried until the map's icon is in place; the retries back off to one every thirty seconds instead of
        // running every frame, and start over at one second once the icon is found
        private static float _iconTryGap = 1f;
        private static void KeepIcon(Image icon)
        {
            // Returns early when there is no image, when it already shows the map's sprite, or
            // when the wait between tries has not run out.
            if (icon == null || (icon.sprite != null && icon.sprite.name == ScrollIconName) ||
                Time.unscaledTime < _nextIconTry) return;
            _nextIconTry = Time.unscaledTime + _iconTryGap;
            // The gap doubles after every try without success: 1, 2, 4, 8, 16 and then 30 seconds,
            // and it stays capped at 30.
            _iconTryGap = Mathf.Min(_iconTryGap * 2f, 30f);
            var s = ScrollIcon();
            if (s != null) icon.sprite = s;
            if (icon.sprite != null && icon.sprite.name == ScrollIconName) _iconTryGap = 1f;
            // A UI Image with no sprite draws a plain rectangle, so the image is turned off until
            // a sprite is set.
            icon.enabled = icon.sprite != null;
        }
        private float _nextCheck, _nextSearch;
        /// <summary>
        /// After a failed tick this is set three seconds ahead, and OnUpdate does nothing until
        /// then.
        /// </summary>
        private float _retryAt;
        private string _lastError;
        private IntPtr _runPtr;
        /// <summary>
        /// Stays null until FindEvents runs; after that the list is never replaced, only its
        /// entries' flags change.
        /// </summary>
        private List<ChestEvent> _events;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _instance = this;
            // CreateEntry shows entries in the order they are created, so the order of these calls
            // is the order players see.
            var cat = MelonPreferences.CreateCategory("ScrollCounter", "Scroll Counter");
            Enabled   = cat.CreateEntry("Enabled", true, "Show Scroll Counter",
                "How many scrolls are waiting on the map (a range while a chest may be spawning)");
            ShowExact = cat.CreateEntry("ShowExact", true, "Show Exact Count",
                "Show the exact number, going up the moment a chest spawns, instead of a range while a chest may spawn");
            HideWhenNone = cat.CreateEntry("HideWhenNone", false, "Hide When None",
                "Hide the counter while there are no scrolls on the map and none can spawn");
            Size      = cat.CreateEntry("Size", 1f, "Size", "Size of the counter",
                validator: new MelonLoader.Preferences.ValueRange<float>(0.5f, 2f));
            OffsetX   = cat.CreateEntry("OffsetX", 0f, "Move Left / Right",
                "Move the counter left (negative) or right (positive) of the bottom-right corner",
                validator: new MelonLoader.Preferences.ValueRange<float>(-5000f, 0f));
            // The setting is saved under the key "OffsetUp", not "OffsetY".
            OffsetY   = cat.CreateEntry("OffsetUp", 0f, "Move Up / Down",
                "Move the counter up (positive) or down (negative) from just above your collected scrolls",
                validator: new MelonLoader.Preferences.ValueRange<float>(-2000f, 2000f));
            // The check looks for the assembly by name instead of touching any of its types, so
            // nothing from it has to load when it is absent.
            if (System.Array.Exists(System.AppDomain.CurrentDomain.GetAssemblies(),
                                    a => a.GetName().Name == "BrigadeModMenu"))
            {
                _hasMenu = true;
                // If registering the page fails, only a warning is logged; _hasMenu stays true, so
                // ScrollIcon still asks MenuPage.
                try { RegisterMenu(); } catch (Exception e) { Log.Warning("Mod Menu page: " + e.Message); }
            }
            Log.Msg("ready");
        }

        // the page comes from BrigadeModMenu, which isn't always there; the class that links against it must not be
        // in memory unless it is, so the call sits out of line behind this check
        private static bool _hasMenu;
        /// <summary>
        /// The JIT compiles a method body on its first call, so keeping MenuPage's reference in
        /// this uninlined method means it is resolved only when RegisterMenu actually runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void RegisterMenu() { MenuPage.Register(); }

        public override void OnUpdate()
        {
            if (Time.unscaledTime < _retryAt || Time.unscaledTime < _nextCheck) return; // setup recently failed: don't retry every frame
            // The next check time is set before Tick runs, so a tick that throws still waits its
            // turn.
            _nextCheck = Time.unscaledTime + CheckEvery;
            try { Tick(); }
            catch (Exception e)
            {
                // The key is the exception type plus its first stack-trace line. A failure that
                // repeats every three seconds is logged once, and a different failure is logged
                // again.
                string key = e.GetType().Name + e.StackTrace?.Split('\n')[0];
                if (_lastError != key) { _lastError = key; Log.Error($"scroll counter: {e}"); }
                _retryAt = Time.unscaledTime + 3f;
                // The counter is hidden while ticks fail, unless the menu page is editing it.
                Show(false);
            }
        }

        private int _cycle = -1;
        private readonly HashSet<IntPtr> _seenChests = new();
        /// <summary>
        /// Holds the native pointers of chests that appeared while a random spawn window was open,
        /// whether or not they claimed an event.
        /// </summary>
        private readonly HashSet<IntPtr> _windowChests = new();

        /// <summary>
        /// The window only counts for random events, from Min up to one second past Max. For
        /// example, with Min 60 and Max 90 it is open at t = 90.8 and shut at t = 91.2. A repeating
        /// event is open only on its repeat cycles, and a one-off event only until it fires, or
        /// during the cycle in which it fired.
        /// </summary>
        private static bool WindowOpen(ChestEvent e, int cycle, float t)
        {
            if (!e.Random || t < e.Min || t > e.Max + 1f) return false;
            if (e.Repeating) return RepeatCycle(cycle);
            return !e.Fired || e.FiredCycle == cycle;
        }

        // A chest has appeared: it goes to the first event whose spawn window is open and that hasn't fired yet,
        // and any chest that turns up inside an open window is remembered as a window chest.
        private void OnNewChest(IntPtr chest, int cycle, float t)
        {
            bool any = false;
            foreach (var e in _events)
            {
                if (!WindowOpen(e, cycle, t)) continue;
                any = true;
                // An open window that has already fired claims nothing, but it still marks the
                // chest as a window chest.
                if (e.Fired) continue;
                e.Fired = true;
                e.FiredCycle = cycle;
                _windowChests.Add(chest);
                return;
            }
            if (any) { _windowChests.Add(chest); return; }
            // no window open: the chest belongs to the first fixed-time event that is due
            foreach (var e in _events) if (!e.Fired && !e.Repeating && !e.Random && t >= e.Min - 1f) { e.Fired = true; e.FiredCycle = cycle; break; }
        }

        // the host's chests decide which events played out; without the host's answer the guess sticks with them
        private static bool Eligible(ChestEvent e)
        {
            // For repeating events without host info, the only bar is NotAllowed; once the host is
            // known, HostQuestRepeat decides alone.
            if (e.Repeating) return !HostInfo.Known ? !e.NotAllowed : HostInfo.HostQuestRepeat;
            if (!HostInfo.Known) return true;
            // HostSpawned 0 makes every one-off event eligible; 1 defers to HostQuest1, 2 to
            // HostQuest2, and any other value makes none eligible.
            return HostInfo.HostSpawned switch { 0 => true, 1 => HostInfo.HostQuest1, 2 => HostInfo.HostQuest2, _ => false };
        }

        // A repeating chest appears on cycle 2, 4, 8, 16 and so on.
        private static bool RepeatCycle(int cycle) => cycle > 1 && (cycle & (cycle - 1)) == 0;

        // The level's chest events: those in the run event repository and every loaded artifact event, each taken once.
        private void FindEvents()
        {
            if (_events != null) return; // looked up once
            var found = new List<ChestEvent>();
            // Events are keyed by native pointer, so one found both in the repository and by the
            // resource scans is added only once.
            var seen = new HashSet<IntPtr>();
            try
            {
                var repo = RunEventRepository.Get();
                for (int i = 0; repo != null && i < repo.Count; i++) Take(repo[i]);
            }
            catch (Exception e) { Log.Warning("run events: " + e.Message); }
            foreach (var e in Resources.FindObjectsOfTypeAll<ArtifactRunEvent>()) Take(e);
            foreach (var e in Resources.FindObjectsOfTypeAll<RepeatingArtifactRunEvent>()) Take(e);

            // The list is stored even when it is empty, so a level with no events found is not
            // searched again.
            _events = found;
            Log.Msg("scroll chest events: " + (found.Count == 0 ? "none found" : string.Join(", ", found.ConvertAll(e => e.Label))));

            void Take(RunEvent ev)
            {
                if (ev == null || !seen.Add(ev.Pointer)) return;
                // The repeating type is tried first, so an event that casts to both types is
                // marked repeating. Events of neither type are skipped.
                if (ev.TryCast<RepeatingArtifactRunEvent>() != null) found.Add(new ChestEvent { Event = ev, Repeating = true });
                else if (ev.TryCast<ArtifactRunEvent>() != null) found.Add(new ChestEvent { Event = ev });
            }
        }

        // One check: the host's answer, the counter on the map's UI, then the run's chests and events and the count
        // they give.
        private void Tick()
        {
            HostInfo.Tick();
            // Nothing more happens until the map's UI exists and the counter is built on it.
            if (!EnsureUi()) return;
            KeepIcon(_icon);
            Place();
            var run = NetworkSingleton<RunManager>.Instance;
            if (!Enabled.Value || run == null) { Show(false); return; }
            FindEvents();
            if (run.Pointer != _runPtr)
            {
                // a new run: its chests, the events' flags and the host's answer start over
                _runPtr = run.Pointer;
                _seenChests.Clear();
                _windowChests.Clear();
                _cycle = -1;
                foreach (var e in _events) { e.Fired = e.WindowPassed = e.NotAllowed = false; e.FiredCycle = -1; }
                HostInfo.Reset();
            }
            int cycle = run.Cycle;
            float t = run.CycleTime;
            if (cycle != _cycle)
            {
                // A new cycle puts every window ahead again, and repeating events may fire again.
                _cycle = cycle;
                foreach (var e in _events) { e.WindowPassed = false; if (e.Repeating) e.Fired = false; }
            }
            int onMap = 0, windowOnMap = 0;
            foreach (var chest in UnityEngine.Object.FindObjectsOfType<ArtifactChest>())
            {
                onMap++;
                if (_seenChests.Add(chest.Pointer)) OnNewChest(chest.Pointer, cycle, t);
                if (_windowChests.Contains(chest.Pointer)) windowOnMap++;
            }
            int open = 0;
            bool anyOpen = false, canSpawn = false;
            foreach (var e in _events)
            {
                bool firedNow = e.Fired && e.FiredCycle == cycle;
                // A random window that shut without its event firing in this cycle has passed; on a repeat cycle the
                // repeating chest is then taken as not allowed until the host says otherwise.
                if (e.Random && t > e.Max + 1f && !firedNow)
                {
                    e.WindowPassed = true;
                    if (e.Repeating && RepeatCycle(cycle)) e.NotAllowed = true;
                }
                if (WindowOpen(e, cycle, t)) { anyOpen = true; if (Eligible(e) || firedNow) open++; }
                if (!e.Fired && !e.WindowPassed && (!e.Repeating || RepeatCycle(cycle)) && Eligible(e)) canSpawn = true;
            }
            // While a window is open, its chests may be the ones still expected, so they only count at the high end;
            // once every window has shut, they are certain.
            if (!anyOpen) _windowChests.Clear();
            int low = anyOpen && !ShowExact.Value ? onMap - windowOnMap : onMap;
            int high = ShowExact.Value ? onMap : low + open;
            _text.text = low == high ? low.ToString() : $"{low}-{high}";
            Show(!(HideWhenNone.Value && onMap == 0 && !canSpawn));
        }

        private void Show(bool on)
        {
            // Only hiding is held back while editing; showing always goes through.
            if (!on && Time.unscaledTime < _editingUntil) return;
            // The active state is only set when it differs, and a counter the game has destroyed
            // is left alone.
            if (_root != null && !_root.WasCollected && _root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
        }

        // Find the map's UI canvas through the spell slots display and build the counter on it. The search comes
        // back empty until the map's UI exists, so it runs at most once a second until then.

        private bool EnsureUi()
        {
            if (_root != null && !_root.WasCollected) return true;
            // A counter destroyed by the game, for example with its canvas, is dropped here so a
            // new one gets built.
            _root = null;
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 1f;
            Canvas canvas = null;
            foreach (var disp in UnityEngine.Object.FindObjectsOfType<SpellSlotsDisplay>())
            {
                // The root canvas is used, so the counter sits on the top-level canvas and not
                // inside a nested one.
                canvas = disp.GetComponentInParent<Canvas>()?.rootCanvas;
                if (canvas != null) break;
            }
            if (canvas == null) return false;
            _root = BuildCounter(canvas.transform, out _icon, out _text);
            // The panel is looked up only when the counter is built, so it is found only if it
            // exists at that moment.
            _scrolls = canvas.transform.Find("Artifacts_Panel")?.GetComponent<RectTransform>(); // what the counter sits above
            return true;
        }

        // the counter as the mod builds it: the map's scroll icon and the count, white with a dark outline
        internal static RectTransform BuildCounter(Transform parent, out Image icon, out TMP_Text text)
        {
            var root = new GameObject("ScrollCounter").AddComponent<RectTransform>();
            root.SetParent(parent, false);
            root.anchorMin = root.anchorMax = new Vector2(1f, 0f);
            // With both anchor and pivot at the bottom-right, anchoredPosition is an offset from
            // the parent's bottom-right corner.
            root.pivot = new Vector2(1f, 0f);
            root.sizeDelta = new Vector2(260f, 110f);

            var iconRt = new GameObject("Icon").AddComponent<RectTransform>();
            iconRt.SetParent(root, false);
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(1f, 0.5f);
            iconRt.pivot = new Vector2(1f, 0.5f);
            iconRt.sizeDelta = new Vector2(100f, 100f);
            iconRt.anchoredPosition = Vector2.zero;
            icon = iconRt.gameObject.AddComponent<Image>();
            // The sprite may still be missing here, and the image stays off until one is set.
            icon.sprite = ScrollIcon();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            icon.enabled = icon.sprite != null;

            var countRt = new GameObject("Count").AddComponent<RectTransform>();
            countRt.SetParent(root, false);
            countRt.anchorMin = countRt.anchorMax = new Vector2(1f, 0.5f);
            countRt.pivot = new Vector2(1f, 0.5f);
            countRt.sizeDelta = new Vector2(220f, 100f);
            // The count box's right edge sits 110 units left of the root's right edge, which is
            // the 100-wide icon plus a 10-unit gap. Being right-aligned, longer counts grow
            // leftwards.
            countRt.anchoredPosition = new Vector2(-110f, 0f);
            text = countRt.gameObject.AddComponent<TextMeshProUGUI>();
            // If neither font is loaded, TextMeshPro's default font stays.
            var font = FindFont("IrishGrover-Regular SDF") ?? FindFont("TitilliumWeb-Bold SDF");
            if (font != null) { text.font = font; text.fontSharedMaterial = font.material; }
            text.fontSize = 72f;
            text.alignment = TextAlignmentOptions.Right;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // No wrapping plus overflow keeps a range on one line even when it is wider than the
            // box.
            text.overflowMode = TextOverflowModes.Overflow;
            text.color = Color.white;
            text.outlineWidth = 0.2f;
            text.outlineColor = new Color32(0, 0, 0, 200);
            text.raycastTarget = false;
            return root;
        }

        // Scale and position the counter: at the bottom-right, just above your collected scrolls, plus whatever
        // offset the mover set. A fixed height while the scroll panel isn't there.
        private void Place() => PlaceCounter(_root, _scrolls);

        internal static void PlaceCounter(RectTransform root, RectTransform scrolls = null)
        {
            float size = Size.Value;
            root.localScale = new Vector3(size, size, 1f);
            var parent = root.parent != null ? root.parent.TryCast<RectTransform>() : null;
            // When the root has no RectTransform parent, or no panel is known, the fixed AboveBar
            // height is used.
            float above = scrolls != null && parent != null ? AboveScrolls(scrolls, parent) : AboveBar;
            // Because the pivot is at the right edge, an OffsetX of 0 puts the counter's right
            // edge 50 units in from the corner, and -200 puts it 250 units in. With no panel and
            // OffsetY 40, it sits 170 up.
            root.anchoredPosition = new Vector2(-50f + OffsetX.Value, above + OffsetY.Value); // bottom-right corner when untouched
        }

        // Height just above the top of the scroll panel's visible pieces, measured from the bottom of the parent.
        // AboveBar is the guess while the panel isn't there.
        private const float AboveBar = 130f; // just above the strip
        private const float Gap = 20f; // space between the scrolls and the counter
        /// <summary>
        /// The result is counted from the parent's bottom edge. For example, if the top is at -400
        /// and the parent's yMin is -540, the result is -400 + 540 + 20 = 160.
        /// </summary>
        private static float AboveScrolls(RectTransform panel, RectTransform parent)
        {
            // One four-element array is reused for every GetWorldCorners call. Unity fills it
            // bottom-left, top-left, top-right, bottom-right.
            var corners = new Il2CppStructArray<UnityEngine.Vector3>(4);
            float? top = null;
            foreach (var g in panel.GetComponentsInChildren<Graphic>(false))
            {
                // Skips missing or disabled graphics, the panel's own graphic, and anything with
                // alpha of 0.01 or less.
                if (g == null || !g.enabled || g.transform.Pointer == panel.Pointer || g.color.a <= 0.01f) continue;
                var rt = g.rectTransform; // skip the states the game collapses rather than draws
                if (rt.rect.width < 1f || rt.rect.height < 1f) continue;
                rt.GetWorldCorners(corners);
                // Corner 1 is the top-left; it is turned into the parent's local space and the
                // highest y seen is kept.
                float y = parent.InverseTransformPoint(corners[1]).y;
                if (top == null || y > top.Value) top = y;
            }
            // With nothing visible, the panel's own bottom edge is used (corner 0), so the counter
            // sits Gap above where the panel begins.
            if (top == null) { panel.GetWorldCorners(corners); top = parent.InverseTransformPoint(corners[0]).y; }
            // counted from the parent's bottom edge, where the counter is anchored
            return top.Value - parent.rect.yMin + Gap;
        }

        private static Sprite FindSprite(string name)
        {
            // This is a linear scan of every loaded sprite that returns the first exact,
            // case-sensitive match, which is why KeepIcon backs off between tries.
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && s.name == name) return s;
            return null;
        }

        private static TMP_FontAsset FindFont(string name)
        {
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && f.name == name) return f;
            return null;
        }

        /// <summary>
        /// Holds the bookkeeping for one chest event around its RunEvent. Random means Max is above
        /// Min; when they are equal, the event has a fixed time.
        /// </summary>
        private sealed class ChestEvent
        {
            public RunEvent Event;
            public bool Repeating;
            public bool Fired;
            public bool WindowPassed;
            public bool NotAllowed;
            /// <summary>
            /// -1 means the event has never fired; WindowOpen compares this value with the current
            /// cycle.
            /// </summary>
            public int FiredCycle = -1;
            public float Min => Event.minStartTime;
            public float Max => Event.maxStartTime;
            public bool Random => Event.maxStartTime > Event.minStartTime;
            public string Label => $"{(Repeating ? "repeating" : "timed")} {Event.minStartTime}-{Event.maxStartTime}s";
        }
    }
}
