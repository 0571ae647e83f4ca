/*
 * Stand-in for the Mod Menu plug-in (assembly BrigadeModMenu): pages of rows bound to config entries, buttons, and
 * the HUD editor that places a mod's HUD element on a canvas of its own. Nothing is drawn: the host program acts as
 * the player through Page.Press and the editor's Drag, Resize, Reset and Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BrigadeModMenu
{
    [BepInPlugin("BrigadeModMenu", "Mod Menu", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public override void Load() { }
    }

    public static class Menu
    {
        public static readonly List<Page> Pages = new();
        /// <summary>Categories kept out of the menu's own listing of settings.</summary>
        public static readonly HashSet<string> HiddenCategories = new();

        /// <summary>A repeated id gives the page made the first time.</summary>
        public static Page AddPage(string id, string title)
        {
            var page = Pages.Find(p => p.Id == id);
            if (page == null) Pages.Add(page = new Page(id, title));
            return page;
        }

        public static void HideCategory(string identifier) => HiddenCategories.Add(identifier);
    }

    public sealed class Page
    {
        internal Page(string id, string title) { Id = id; Title = title; }
        public string Id { get; }
        public string Title { get; }
        /// <summary>In call order.</summary>
        public List<Row> Rows { get; } = new();

        public Page Entry(ConfigEntryBase entry, Func<string> label) { Rows.Add(new Row(label, entry, null)); return this; }
        public Page Buttons(params MenuButton[] buttons) { Rows.Add(new Row(null, null, buttons)); return this; }
        public void Press(string label) => Rows.Where(r => r.Buttons != null).SelectMany(r => r.Buttons).First(b => b.Label == label).Action();
    }

    public sealed class Row
    {
        internal Row(Func<string> label, ConfigEntryBase entry, MenuButton[] buttons) { Label = label; Entry = entry; Buttons = buttons; }
        /// <summary>Read each time the row is shown.</summary>
        public Func<string> Label { get; }
        public ConfigEntryBase Entry { get; }
        public MenuButton[] Buttons { get; }
    }

    public sealed class MenuButton
    {
        public MenuButton(string label, Action action, bool closeMenu) { Label = label; Action = action; CloseMenu = closeMenu; }
        public string Label { get; }
        public Action Action { get; }
        /// <summary>Whether pressing the button closes the menu.</summary>
        public bool CloseMenu { get; }
    }

    /// <summary>A mod's HUD element as the editor moves and sizes it.</summary>
    public sealed class HudElement
    {
        public string Name;
        /// <summary>Builds the editor's preview copy under the given parent.</summary>
        public Func<Transform, RectTransform> Build;
        public Action<RectTransform> Place;
        /// <summary>The element as the game shows it; asked every frame while the editor is open.</summary>
        public Func<RectTransform> Live;
        public Func<Vector2> GetOffset;
        public Action<Vector2> SetOffset;
        public Func<float> GetSize;
        public Action<float> SetSize;
        public Action Reset;
    }

    public static class HudEditor
    {
        static readonly Dictionary<string, UnityEngine.Sprite> Recorded = new();
        public static readonly List<HudElement> Elements = new();
        static GameObject _canvas;

        public static HudElement Editing { get; private set; }
        public static RectTransform Preview { get; private set; }

        /// <summary>Keeps each named sprite found among the loaded sprites.</summary>
        public static void RecordSprites(params string[] names)
        {
            foreach (var s in Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>())
                if (Array.IndexOf(names, s.name) >= 0) Recorded[s.name] = s;
        }

        /// <summary>The kept sprite, else a loaded one of that name, else null.</summary>
        public static UnityEngine.Sprite Sprite(string name)
            => Recorded.TryGetValue(name, out var s) ? s : Array.Find(Resources.FindObjectsOfTypeAll<UnityEngine.Sprite>(), x => x.name == name);

        public static void Register(HudElement element) => Elements.Add(element);

        /// <summary>Opens the editor on the element: its preview is built on the editor's own canvas and placed.</summary>
        public static void Open(HudElement element)
        {
            Close();
            _canvas = new GameObject("HudEditor");
            var rt = _canvas.AddComponent<RectTransform>();
            rt.sizeDelta = new Vector2(1920f, 1080f);
            _canvas.AddComponent<Canvas>();
            _canvas.AddComponent<Frame>();
            Editing = element;
            Preview = element.Build(rt);
            element.Place(Preview);
        }

        /// <summary>Moves the element by the delta from its current offset.</summary>
        public static void Drag(float dx, float dy)
        {
            var o = Editing.GetOffset();
            Editing.SetOffset(new Vector2(o.x + dx, o.y + dy));
            Editing.Place(Preview);
        }

        public static void Resize(float size) { Editing.SetSize(size); Editing.Place(Preview); }
        public static void Reset() { Editing.Reset(); Editing.Place(Preview); }

        public static void Close()
        {
            if (_canvas != null) Object.Destroy(_canvas);
            _canvas = null;
            Editing = null;
            Preview = null;
        }

        /// <summary>Keeps the live element in step while the editor is open.</summary>
        sealed class Frame : MonoBehaviour
        {
            void Update() => Editing?.Live?.Invoke();
        }
    }
}
