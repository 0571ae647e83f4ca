/*
 * Provides the part of MelonLoader's API that the mod uses, on top of BepInEx. MelonCompat.Start
 * creates the mod, gives it a logger and a Harmony instance, applies patches, runs
 * OnInitializeMelon, hooks scene events and adds the runner component. The runner's Update calls
 * MelonCompat.Update, which runs OnLateInitializeMelon once and then OnUpdate every frame.
 * Preferences become BepInEx config entries bound under the category identifier. Start must
 * therefore set Config before any CreateEntry call. Scene hooks and late init run through Guard,
 * which logs their exceptions.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

// Source-only MelonLoader compatibility for BepInEx IL2CPP 6 (.NET 6). Harmony comes from BepInEx.
// NOTE: keep [MethodImpl(NoInlining)] on Harmony patch methods referencing Il2Cpp types.
// Play compatibility shim: logging, scene hooks, preferences, and BepInEx runner wiring.

namespace MelonLoader
{
    // only the attributes the mod declares; they carry no behaviour here

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null) { }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonOptionalDependenciesAttribute : Attribute
    {
        public MelonOptionalDependenciesAttribute(params string[] names) { }
    }

    /// <summary>Minimal subset of MelonLoader's MelonBase (Harmony + scene hooks). Logging is LoggerInstance.</summary>
    public abstract class MelonBase
    {
        /// <summary>
        /// Set by MelonCompat.Start before OnInitializeMelon runs; until then it is null.
        /// </summary>
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        // MelonBase.FindMelon(...) looks a loaded BepInEx plugin up by name and returns its plugin info, or null
        // when it isn't loaded. The author is not checked.
        public static object FindMelon(string name, string author)
        {
            try
            {
                // The name match ignores case and needs the plugin's instance to exist. Any
                // exception from the chainloader also ends in null.
                foreach (var plugin in IL2CPPChainloader.Instance.Plugins.Values)
                    if (plugin?.Metadata != null
                        && string.Equals(plugin.Metadata.Name, name, StringComparison.OrdinalIgnoreCase)
                        && plugin.Instance != null) return plugin;
            }
            catch { }
            return null;
        }
    }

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

    /// <summary>Called from the BepInEx MonoBehaviour runner.</summary>
    public static class MelonCompat
    {
        /// <summary>
        /// Set first thing in Start, because CreateEntry calls Bind on it without checking for
        /// null.
        /// </summary>
        internal static BepInEx.Configuration.ConfigFile Config;
        static MelonMod _mod;
        /// <summary>
        /// Makes sure late init runs only on the first Update.
        /// </summary>
        static bool _lateInit;

        public static void Start<TMod, TRunner>(BasePlugin plugin, string harmonyId)
            where TMod : MelonMod, new()
            where TRunner : MonoBehaviour
        {
            Config = plugin.Config;
            var mod = new TMod();
            mod.LoggerInstance = new MelonLogger.Instance(plugin.Log);
            mod.HarmonyInstance = new Harmony(harmonyId);
            _mod = mod;
            // A patch failure is logged, and initialisation still goes on.
            try { _mod.HarmonyInstance.PatchAll(typeof(TMod).Assembly); }
            catch (Exception e) { plugin.Log.LogError($"Harmony patches: {e}"); }
            // Runs after Config and the logger are set, so the mod can create preferences and log
            // here.
            _mod.OnInitializeMelon();
            HookScenes();
            // The type must be registered in IL2CPP before it can be added as a component.
            ClassInjector.RegisterTypeInIl2Cpp<TRunner>();
            plugin.AddComponent<TRunner>();
        }

        static void HookScenes()
        {
            // The managed Action is converted to IL2CPP UnityAction delegates so Unity can call
            // it.
            SceneManager.sceneLoaded += DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(
                new Action<Scene, LoadSceneMode>(OnSceneLoaded));
            SceneManager.sceneUnloaded += DelegateSupport.ConvertDelegate<UnityAction<Scene>>(
                new Action<Scene>(OnSceneUnloaded));
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Each hook is guarded on its own, so a failing load hook does not skip the
            // initialised hook.
            Guard(() => _mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
            Guard(() => _mod.OnSceneWasInitialized(scene.buildIndex, scene.name));
        }

        static void OnSceneUnloaded(Scene scene)
        {
            Guard(() => _mod.OnSceneWasUnloaded(scene.buildIndex, scene.name));
        }

        public static void Update()
        {
            // Does nothing until Start has set the mod.
            if (_mod == null) return;
            if (!_lateInit)
            {
                // The flag is set before the call, so late init runs once even if it throws.
                _lateInit = true;
                Guard(_mod.OnLateInitializeMelon);
            }
            // OnUpdate is not guarded here; this mod's OnUpdate catches its own exceptions.
            _mod.OnUpdate();
        }

        public static void LateUpdate() => _mod?.OnLateUpdate();
        public static void FixedUpdate() => _mod?.OnFixedUpdate();
        public static void OnGUI() => _mod?.OnGUI();
        public static void Quit() => _mod?.OnApplicationQuit();

        static void Guard(Action a)
        {
            // Logs the full exception through the mod's logger and carries on.
            try { a(); }
            catch (Exception e) { _mod.LoggerInstance.Error(e.ToString()); }
        }
    }

    public static class MelonPreferences
    {
        static readonly Dictionary<string, MelonPreferences_Category> Categories = new();

        public static MelonPreferences_Category CreateCategory(
            string identifier, string displayName = null, bool is_hidden = false, bool is_inlined = false)
        {
            // A repeated identifier returns the existing category, keeping its first display name
            // and hidden flag.
            if (!Categories.TryGetValue(identifier, out var cat))
                Categories[identifier] = cat = new MelonPreferences_Category(identifier, displayName ?? identifier)
                { IsHidden = is_hidden };
            return cat;
        }

        public static MelonPreferences_Category GetCategory(string identifier)
            => Categories.TryGetValue(identifier, out var cat) ? cat : null;

        /// <summary>
        /// Does nothing when Start has not run; otherwise it saves the whole config file.
        /// </summary>
        public static void Save() => MelonCompat.Config?.Save();
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public bool IsHidden { get; internal set; }
        public readonly List<MelonPreferences_Entry> Entries = new();

        internal MelonPreferences_Category(string identifier, string displayName)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(
            string identifier,
            T default_value,
            string display_name = null,
            string description = null,
            bool is_hidden = false,
            bool dont_save_default = false,
            ValueValidator validator = null,
            string oldIdentifier = null)
        {
            // The order goes 0, -1, -2 and so on; ConfigurationManager lists higher values first,
            // so entries appear in creation order. An entry is hidden from the list when it or its
            // category is hidden.
            var attrs = new ConfigurationManagerAttributes
            {
                DispName = display_name ?? identifier,
                Browsable = !is_hidden && !IsHidden,
                Order = -Entries.Count,
                Category = DisplayName,
            };
            // With no validator, any value is accepted.
            AcceptableValueBase acceptable = validator != null ? validator.ToAcceptable(typeof(T)) : null;
            // The section is the category identifier and the key is the entry identifier. Bind
            // returns the saved value when one exists, and the default otherwise.
            var configEntry = MelonCompat.Config.Bind(
                Identifier,
                identifier,
                default_value,
                new ConfigDescription(description ?? "", acceptable, attrs));
            var entry = new MelonPreferences_Entry<T>(this, configEntry, identifier, display_name ?? identifier,
                description, is_hidden);
            Entries.Add(entry);
            return entry;
        }

        public MelonPreferences_Entry GetEntry(string identifier)
            => Entries.Find(e => e.Identifier == identifier);

        public MelonPreferences_Entry<T> GetEntry<T>(string identifier)
            => GetEntry(identifier) as MelonPreferences_Entry<T>;

        public bool HasEntry(string identifier) => GetEntry(identifier) != null;

        /// <summary>
        /// Saving or reloading covers the whole config file, not just this category.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonCompat.Config?.Save();
        public void LoadFromFile(bool printmsg = true) => MelonCompat.Config?.Reload();
    }

    public abstract class MelonPreferences_Entry
    {
        public MelonPreferences_Category Category { get; protected set; }
        public string Identifier { get; protected set; }
        public string DisplayName { get; protected set; }
        public string Description { get; protected set; }
        public bool IsHidden { get; protected set; }
        public readonly MelonEvent<object, object> OnEntryValueChangedUntyped = new();
        /// <summary>
        /// Exposes the underlying BepInEx config entry.
        /// </summary>
        public abstract BepInEx.Configuration.ConfigEntryBase Raw { get; }
        public abstract object BoxedValue { get; set; }
        public abstract void ResetToDefault();
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        readonly ConfigEntry<T> _entry;

        internal MelonPreferences_Entry(MelonPreferences_Category category, ConfigEntry<T> entry, string identifier,
            string displayName, string description, bool isHidden)
        {
            Category = category;
            _entry = entry;
            Identifier = identifier;
            DisplayName = displayName;
            Description = description;
            IsHidden = isHidden;
        }

        /// <summary>
        /// Reads and writes the BepInEx entry, so its acceptable values clamp what is set. A change
        /// raises OnEntryValueChangedUntyped with the old and the new value.
        /// </summary>
        public T Value
        {
            get => _entry.Value;
            set
            {
                var old = _entry.Value;
                _entry.Value = value;
                if (!Equals(old, _entry.Value)) OnEntryValueChangedUntyped.Invoke(old, _entry.Value);
            }
        }

        public override BepInEx.Configuration.ConfigEntryBase Raw => _entry;
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override void ResetToDefault() => Value = (T)_entry.DefaultValue;
    }

    public sealed class MelonEvent<T1, T2>
    {
        Action<T1, T2> _handlers;
        public void Subscribe(Action<T1, T2> handler) => _handlers += handler;
        public void Invoke(T1 arg1, T2 arg2) => _handlers?.Invoke(arg1, arg2);
    }

    public static class MelonLogger
    {
        /// <summary>A mod's logger, writing to its plugin's BepInEx log source.</summary>
        public sealed class Instance
        {
            readonly BepInEx.Logging.ManualLogSource _log;
            public Instance(BepInEx.Logging.ManualLogSource log) => _log = log;
            public void Msg(string txt) => _log.LogInfo(txt);
            public void Warning(string txt) => _log.LogWarning(txt);
            public void Error(string txt) => _log.LogError(txt);
        }
    }

    /// <summary>Display settings read by BepInEx's ConfigurationManager from an entry's tags.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public string DispName;
        public bool? Browsable;
        public int? Order;
        public string Category;
    }
}

namespace MelonLoader.Preferences
{
    public abstract class ValueValidator
    {
        /// <summary>The BepInEx acceptable values for an entry of the given type, or null when they do not fit it.</summary>
        public abstract AcceptableValueBase ToAcceptable(Type type);
    }

    public sealed class ValueRange<T> : ValueValidator where T : IComparable
    {
        readonly T _min, _max;
        public ValueRange(T min, T max) { _min = min; _max = max; }
        public override AcceptableValueBase ToAcceptable(Type type)
            => type == typeof(T) ? new AcceptableValueRange<T>(_min, _max) : null;
    }
}
