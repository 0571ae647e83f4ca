/*
 * Hooks the scroll counter into the mod menu. It adds a HUD element that the editor previews,
 * moves and resizes, and a settings page whose rows bind the same config entries. The element's
 * callbacks read and write ScrollCounterMod's offset and size entries, so changes made in the
 * editor and on the page land in one place. Register records the artifact icon before anything
 * looks it up by name.
 */
using System.Runtime.CompilerServices;
using BrigadeModMenu;
using UnityEngine;

namespace ScrollCounter
{
    static class MenuPage
    {
        static readonly HudElement Element = new HudElement
        {
            Name = "Scroll Counter",
            Build = parent =>
            {
                var root = ScrollCounterMod.BuildCounter(parent, out var icon, out var text);
                // The preview shows fixed sample text, not the live count.
                text.text = "1-2";
                var sprite = HudEditor.Sprite("ui_ping_artifact");
                if (sprite != null) { icon.sprite = sprite; icon.enabled = true; }
                return root;
            },
            Place = root => ScrollCounterMod.PlaceCounter(root),
            Live = () => ScrollCounterMod.LiveCounter(),
            GetOffset = () => new Vector2(ScrollCounterMod.OffsetX.Value, ScrollCounterMod.OffsetY.Value),
            SetOffset = v =>
            {
                // Horizontal offset only goes left, by up to 5000, so dragging to x = 100 stores
                // 0; vertical offset is kept within ±2000.
                ScrollCounterMod.OffsetX.Value = Mathf.Clamp(v.x, -5000, 0);
                ScrollCounterMod.OffsetY.Value = Mathf.Clamp(v.y, -2000, 2000);
            },
            GetSize = () => ScrollCounterMod.Size.Value,
            SetSize = s => ScrollCounterMod.Size.Value = s,
            Reset = () =>
            {
                // Restores the defaults: no offset and size 1.
                ScrollCounterMod.OffsetX.Value = 0;
                ScrollCounterMod.OffsetY.Value = 0;
                ScrollCounterMod.Size.Value = 1f;
            },
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Register()
        {
            // Recorded first so that later Sprite lookups still find the icon after the loaded
            // sprites stop holding it.
            HudEditor.RecordSprites("ui_ping_artifact");
            HudEditor.Register(Element);
            // The page lists Show, Exact, Hide, the edit button, Size, then the two offsets.
            Menu.AddPage("ScrollCounter", "Scroll Counter")
                .Entry(ScrollCounterMod.Enabled, () => "Show Scroll Counter")
                .Entry(ScrollCounterMod.ShowExact, () => "Show Exact Count")
                .Entry(ScrollCounterMod.HideWhenNone, () => "Hide When None")
                .Buttons(new MenuButton("Edit Position & Size", () => HudEditor.Open(Element), false))
                .Entry(ScrollCounterMod.Size, () => "Size")
                .Entry(ScrollCounterMod.OffsetX, () => "Move Left / Right")
                .Entry(ScrollCounterMod.OffsetY, () => "Move Up / Down");
        }

        // the scroll icon as Register recorded it, for when the loaded sprites no longer hold it
        internal static Sprite RecordedScrollIcon() => HudEditor.Sprite("ui_ping_artifact");
    }
}
