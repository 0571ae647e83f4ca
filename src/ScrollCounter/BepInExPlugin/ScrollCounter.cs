/*
 * Hosts a BepInEx IL2CPP plugin that runs a MelonLoader-style mod through shims, and that mod's
 * on-screen count of scrolls on the map. Plugin.Load hands the mod and the Runner behaviour to
 * MelonCompat, and Runner forwards each frame's Update to it. The MelonLoader namespace supplies
 * do-nothing attributes and base classes so code written against MelonLoader compiles here.
 * ScrollCounterMod registers its preferences, adds a Mod Menu page when that assembly is loaded,
 * and runs Tick at most every quarter second under an error guard. Helpers find the chest events
 * once, credit each new chest to a timed or random event, and build the counter lazily on the
 * spell slots canvas; the static _instance and _editingUntil let the menu editor borrow and hold
 * that counter.
 */
using global::BepInEx;
using global::BepInEx.Unity.IL2CPP;
using MelonLoader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using BrigadeModMenu;

namespace ScrollCounter.BepInExPlugin
{
    /// <summary>
    /// The soft dependency lets the plugin load with or without BrigadeModMenu; its page is
    /// registered only when that assembly is found in OnInitializeMelon.
    /// </summary>
    [BepInPlugin(Guid, "Scroll Counter", "1.0.0"), BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "SpellBrigade.ScrollCounter";
        public override void Load() => MelonCompat.Start<ScrollCounterMod, Runner>(this, Guid);
    }

    public class Runner : MonoBehaviour
    {
        /// <summary>
        /// Il2CppInterop needs this IntPtr constructor to wrap a native instance of a managed
        /// MonoBehaviour type.
        /// </summary>
        public Runner(IntPtr ptr) : base(ptr) { }
        private void Update() => MelonCompat.Update();
    }
}

namespace MelonLoader
{
    /// <summary>
    /// These attributes accept MelonLoader's metadata arguments and store nothing, so assembly
    /// declarations written for MelonLoader still compile.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : System.Attribute
    { public MelonInfoAttribute(System.Type type, string name, string version, string author, string downloadLink = null) { } }
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : System.Attribute
    { public MelonGameAttribute(string developer = null, string name = null) { } }
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonOptionalDependenciesAttribute : System.Attribute
    { public MelonOptionalDependenciesAttribute(params string[] names) { } }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        /// <summary>
        /// Returns the plugin info of the first loaded plugin whose metadata name matches
        /// case-insensitively and whose instance exists; no match, or any exception while walking
        /// the chainloader, gives null.
        /// </summary>
        public static object FindMelon(string name, string author)
        {
            try
            {
                foreach (var p in BepInEx.Unity.IL2CPP.IL2CPPChainloader.Instance.Plugins.Values)
                    if (p?.Metadata != null && string.Equals(p.Metadata.Name, name, StringComparison.OrdinalIgnoreCase) && p.Instance != null)
                        return p;
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Every hook is an empty virtual, so a mod overrides only the ones it uses.
    /// </summary>
    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnApplicationQuit() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
        public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    }
}

namespace ScrollCounter
{
    public partial class ScrollCounterMod : MelonMod
    {
        internal static MelonLogger.Instance Log;
        /// <summary>
        /// Static so the menu page and the static PlaceCounter can read them; all are null until
        /// OnInitializeMelon runs.
        /// </summary>
        internal static MelonPreferences_Entry<bool> Enabled, HideWhenNone, ShowExact;
        internal static MelonPreferences_Entry<float> Size, OffsetX, OffsetY;
        /// <summary>
        /// CheckEvery is seconds between checks; AboveBar is the base height in canvas units above
        /// the bottom edge.
        /// </summary>
        const float CheckEvery = 0.25f;
        const float AboveBar = 130f;

        RectTransform _root;
        TMP_Text _text;
        Image _icon;
        /// <summary>
        /// All three hold Time.unscaledTime deadlines: the next throttled check, the next UI search
        /// and the end of the back-off after an error.
        /// </summary>
        float _nextCheck, _nextSearch, _retryAt;
        string _lastError;
        static ScrollCounterMod _instance;
        // only we may show the counter while the editor is open; the game still hides it on other screens
        static float _editingUntil;

        /// <summary>The counter to edit, creating it if the game has not shown one yet this session</summary>
        internal static RectTransform LiveCounter()
        {
            var self = _instance;
            if (self == null || !self.EnsureUi()) return null;
            // The hold lasts only 0.3 s, so the editor has to call this again each frame it stays
            // open; Show(false) inside that window is ignored.
            _editingUntil = Time.unscaledTime + 0.3f;
            self.Show(true);
            // An empty text would show only the icon, so "0" gives the editor a number to size and
            // move.
            if (string.IsNullOrEmpty(self._text.text)) self._text.text = "0";
            PlaceCounter(self._root);
            return self._root;
        }

        // game state, cached per chest per run
        int _cycle = -1;
        /// <summary>
        /// Null until FindEvents has searched; once set, it is not searched again.
        /// </summary>
        List<ChestEvent> _events;
        readonly HashSet<IntPtr> _seenChests = new HashSet<IntPtr>();
        /// <summary>
        /// Chests credited to an open random window, including ones seen while every open window
        /// had already fired.
        /// </summary>
        readonly HashSet<IntPtr> _windowChests = new HashSet<IntPtr>();
        nint _runPtr;

        public override void OnInitializeMelon()
        {
            Log = LoggerInstance;
            _instance = this;
            var cat = MelonPreferences.CreateCategory("ScrollCounter", "Scroll Counter");
            Enabled = cat.CreateEntry("Enabled", true, display_name: "Show Scroll Counter",
                description: "How many scrolls are waiting on the map (a range while a chest may be spawning)");
            ShowExact = cat.CreateEntry("ShowExact", false, display_name: "Show Exact Count",
                description: "Show the exact number, going up the moment a chest spawns, instead of a range while a chest may spawn");
            HideWhenNone = cat.CreateEntry("HideWhenNone", false, display_name: "Hide When None",
                description: "Hide the counter while there are no scrolls on the map and none can spawn");
            Size = cat.CreateEntry("Size", 1f, display_name: "Size",
                description: "Size of the counter", validator: new MelonLoader.Preferences.ValueRange<float>(0.5f, 2f));
            OffsetX = cat.CreateEntry("OffsetX", 0f, display_name: "Move Left / Right",
                description: "Move the counter left (negative) or right (positive) of the bottom-right corner",
                validator: new MelonLoader.Preferences.ValueRange<float>(-5000f, 0f));
            OffsetY = cat.CreateEntry("OffsetUp", 0f, display_name: "Move Up / Down",
                description: "Move the counter up from just above the bottom bar",
                validator: new MelonLoader.Preferences.ValueRange<float>(0f, 2000f));
            // Mod Menu is optional: it has to be referenced from a method that runs inside the
            // checked guard, or its methods get bound and the mod dies when it is missing
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => a.GetName().Name == "BrigadeModMenu"))
            {
                try { RegisterMenu(); }
                catch (Exception e) { Log.Warning("Mod Menu page: " + e.Message); }
            }
            Log.Msg("ready");
        }

        /// <summary>
        /// NoInlining keeps the MenuPage reference in its own method body, compiled only when the
        /// guarded call actually runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void RegisterMenu() => MenuPage.Register();

        public override void OnUpdate()
        {
            // Both the error back-off and the 0.25 s throttle gate Tick: after an error at t=10
            // nothing runs before t=13.
            if (Time.unscaledTime < _retryAt || Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + CheckEvery;
            try { Tick(); }
            catch (Exception e)
            {
                // the same exception tends to come back on every check; log it once per kind
                string key = e.GetType().Name + e.StackTrace?.Split('\n')[0];
                if (_lastError != key)
                {
                    _lastError = key;
                    Log.Error($"scroll counter: {e}");
                }
                _retryAt = Time.unscaledTime + 3f;
                // Show respects the editor's hold, so an open editor keeps the counter visible
                // even after an error.
                Show(false);
            }
        }

        static bool WindowOpen(ChestEvent e, int cycle, float t)
        {
            // With Min 60 and Max 120 the window runs from t=60 through t=121; a fixed event,
            // where Min equals Max, never has a window.
            if (!e.Random || t < e.Min || t > e.Max + 1f) return false;
            // Repeating events ignore Fired and open only on cycles RepeatCycle accepts; one-shot
            // events stay open until they fire, then for the rest of the cycle they fired in.
            return e.Repeating ? RepeatCycle(cycle) : (!e.Fired || e.FiredCycle == cycle);
        }

        void OnNewChest(IntPtr chest, int cycle, float t)
        {
            bool touched = false;
            foreach (var e in _events)
            {
                if (WindowOpen(e, cycle, t))
                {
                    touched = true;
                    // The first open event that has not fired claims the chest and records the
                    // cycle; later open events wait for later chests.
                    if (!e.Fired) { e.Fired = true; e.FiredCycle = cycle; _windowChests.Add(chest); return; }
                }
            }
            // Windows were open but all had fired: the chest still counts as a window chest, and
            // nothing is marked fired.
            if (touched) { _windowChests.Add(chest); return; }
            // no window open right now: the first fixed-time chest event that has not fired yet
            // and whose start time has come takes this chest
            foreach (var e in _events)
            {
                // Only unfired, fixed-time, non-repeating events qualify, with one second of
                // slack: an event at 300 s takes a chest seen at t=299.5. Such chests are not
                // added to _windowChests, and with no match the chest is credited to nothing.
                if (e.Fired || e.Repeating || e.Random || t < e.Min - 1) continue;
                e.Fired = true;
                e.FiredCycle = cycle;
                return;
            }
        }

        static bool Eligible(ChestEvent e)
        {
            if (e.Repeating)
            {
                // With host info, the host's repeat flag decides for every repeating event;
                // without it, the event's own NotAllowed flag does.
                return HostInfo.Known ? HostInfo.HostQuestRepeat : !e.NotAllowed;
            }
            // the spawned count says how many the host has placed so far; Quest 1 / Quest 2 say
            // whether the next one may still come
            if (!HostInfo.Known) return true;
            int spawned = HostInfo.HostSpawned;
            // Two placed with Quest2 set gives true; three or more placed always gives false.
            if (spawned == 0) return true;
            if (spawned == 1) return HostInfo.HostQuest1;
            return spawned == 2 && HostInfo.HostQuest2;
        }

        /// <summary>
        /// True only for powers of two above one: 8 &amp; 7 = 0 passes, 6 &amp; 5 = 4 fails, and 0
        /// and 1 fail the first test.
        /// </summary>
        static bool RepeatCycle(int cycle) => cycle > 1 && (cycle & (cycle - 1)) == 0;

        /// <summary>
        /// Wraps one chest RunEvent with this run's bookkeeping; FiredCycle stays -1 until the
        /// event fires.
        /// </summary>
        sealed class ChestEvent
        {
            public RunEvent Event;
            public bool Repeating;
            public bool Fired;
            public int FiredCycle = -1;
            public bool WindowPassed;
            public bool NotAllowed;
            public float Min => Event.minStartTime;
            public float Max => Event.maxStartTime;
            /// <summary>
            /// Random means the start time is drawn from a range; equal bounds mean a fixed time.
            /// </summary>
            public bool Random => Event.maxStartTime > Event.minStartTime;
            public string Label => $"{(Repeating ? "repeating" : "timed")} {Event.minStartTime}-{Event.maxStartTime}s";
        }

        void FindEvents()
        {
            if (_events != null) return;
            var found = new List<ChestEvent>();
            var seen = new HashSet<IntPtr>();
            void Add(RunEvent ev)
            {
                // Deduplicated by native pointer because the same event can come from both the
                // repository and the asset search.
                if (ev == null || !seen.Add(ev.Pointer)) return;
                // Repeating is tested first, so an event that casts to both types is recorded as
                // repeating; other RunEvent types are dropped.
                if (ev.TryCast<RepeatingArtifactRunEvent>() != null) found.Add(new ChestEvent { Event = ev, Repeating = true });
                else if (ev.TryCast<ArtifactRunEvent>() != null) found.Add(new ChestEvent { Event = ev });
            }
            // the run's own event list first, then any chest events loaded as assets
            try
            {
                var evs = RunEventRepository.Get();
                for (int i = 0; evs != null && i < evs.Count; i++) Add(evs[i]);
            }
            catch (Exception e) { Log.Warning("run events: " + e.Message); }
            foreach (var ev in Resources.FindObjectsOfTypeAll<ArtifactRunEvent>()) Add(ev);
            foreach (var ev in Resources.FindObjectsOfTypeAll<RepeatingArtifactRunEvent>()) Add(ev);
            // An empty list is stored too, so later calls do not search again.
            _events = found;
            Log.Msg("scroll chest events: " + (found.Count == 0 ? "none found" : string.Join(", ", found.ConvertAll(e => e.Label))));
        }

        void Show(bool on)
        {
            // the editor shows the counter while it has it open
            if (!on && Time.unscaledTime < _editingUntil) return;
            // WasCollected is true once the native object behind the wrapper is gone; comparing
            // activeSelf first skips SetActive when nothing changes.
            if (_root != null && !_root.WasCollected && _root.gameObject.activeSelf != on) _root.gameObject.SetActive(on);
        }

        bool EnsureUi()
        {
            if (_root != null && !_root.WasCollected) return true;
            _root = null;
            // Searches happen at most once a second, and the deadline is set before searching, so
            // a failed search also waits.
            if (Time.unscaledTime < _nextSearch) return false;
            _nextSearch = Time.unscaledTime + 1f;
            // put it on the root canvas of the spell slots display
            Canvas canvas = null;
            foreach (var display in UnityEngine.Object.FindObjectsOfType<SpellSlotsDisplay>())
            {
                // The root canvas rather than the nearest one, so the corner anchor is the whole
                // screen's; the first display with a canvas wins.
                canvas = display.GetComponentInParent<Canvas>()?.rootCanvas;
                if (canvas != null) break;
            }
            // Stays false until a SpellSlotsDisplay exists, so the counter never appears before
            // the game's HUD.
            if (canvas == null) return false;
            _root = BuildCounter(canvas.transform, out _icon, out _text);
            return true;
        }

        /// <summary>The counter's pieces: a scroll icon with the number left of it, anchored at
        /// whatever parent it is given; shared by the live counter and the menu editor's copy</summary>
        internal static RectTransform BuildCounter(Transform parent, out Image icon, out TMP_Text text)
        {
            var root = new GameObject("ScrollCounter").AddComponent<RectTransform>();
            root.SetParent(parent, false);
            // A bottom-right anchor and pivot make PlaceCounter's position measure from the canvas
            // corner and make scaling grow up and to the left.
            root.anchorMin = root.anchorMax = new Vector2(1, 0);
            root.pivot = new Vector2(1, 0);
            root.sizeDelta = new Vector2(260, 110);

            // icon: right-aligned, 100x100
            var iconRt = new GameObject("Icon").AddComponent<RectTransform>();
            iconRt.SetParent(root, false);
            iconRt.anchorMin = iconRt.anchorMax = new Vector2(1, 0.5f);
            iconRt.pivot = new Vector2(1, 0.5f);
            iconRt.sizeDelta = new Vector2(100, 100);
            iconRt.anchoredPosition = Vector2.zero;
            icon = iconRt.gameObject.AddComponent<Image>();
            icon.sprite = FindSprite("ui_ping_artifact") ?? FindSprite("ui_reward_artifact_chest");
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // If neither sprite is loaded the icon is disabled and only the number shows.
            icon.enabled = icon.sprite != null;

            // count, left of the icon, with an outline
            var countRt = new GameObject("Count").AddComponent<RectTransform>();
            countRt.SetParent(root, false);
            countRt.anchorMin = countRt.anchorMax = new Vector2(1, 0.5f);
            countRt.pivot = new Vector2(1, 0.5f);
            countRt.sizeDelta = new Vector2(220, 100);
            // The count's right edge sits 110 units left of the root's right edge, leaving a
            // 10-unit gap beside the 100-wide icon.
            countRt.anchoredPosition = new Vector2(-110, 0);
            text = countRt.gameObject.AddComponent<TextMeshProUGUI>();
            var font = FindFont("IrishGrover-Regular SDF") ?? FindFont("TitilliumWeb-Bold SDF");
            if (font != null) { text.font = font; text.fontSharedMaterial = font.material; }
            text.fontSize = 72;
            text.alignment = TextAlignmentOptions.MidlineRight;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            // Right alignment with no wrap and overflow lets a longer range spill leftward rather
            // than wrap or clip.
            text.overflowMode = TextOverflowModes.Overflow;
            text.color = Color.white;
            text.outlineWidth = 0.2f;
            text.outlineColor = new Color32(0, 0, 0, 200);
            // Neither part takes raycasts, so the counter never blocks clicks on UI beneath it.
            text.raycastTarget = false;
            return root;
        }

        /// <summary>
        /// Needs _root to be set, since PlaceCounter writes to it directly.
        /// </summary>
        void Place() => PlaceCounter(_root);

        internal static void PlaceCounter(RectTransform root)
        {
            float s = Size.Value;
            root.localScale = new Vector3(s, s, 1f);
            // Defaults give (-50, 130); OffsetX -200 and OffsetY 40 give (-250, 170).
            root.anchoredPosition = new Vector2(-50 + OffsetX.Value, AboveBar + OffsetY.Value);
        }

        static Sprite FindSprite(string name)
        {
            // Scans every loaded Sprite, including ones outside any scene, and returns the first
            // exact, case-sensitive name match, or null.
            foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                if (s != null && s.name == name) return s;
            return null;
        }

        static TMP_FontAsset FindFont(string name)
        {
            // The same scan for font assets; a null result leaves the text's default font in
            // place.
            foreach (var f in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (f != null && f.name == name) return f;
            return null;
        }
    }
}
