using MelonLoader;
using System;

namespace BrigadeModMenu
{
    /// <summary>Glue between a mod's own MelonPreferences categories and the Mod Menu: the page
    /// shows the entries the mod created</summary>
    public static class ModMenuCompat
    {
        /// <summary>
        /// A null entry leaves the page unchanged, so chained calls go on. The default label reads
        /// DisplayName each time it is asked.
        /// </summary>
        public static Page Entry(this Page page, MelonPreferences_Entry entry, Func<string> label = null)
            => entry != null ? page.Entry(entry.Raw, label ?? (() => entry.DisplayName)) : page;

        /// <summary>A settings category, shown as the list it already is: the category is hidden
        /// from the menu's own listing and each visible entry is added to the page</summary>
        public static Page Category(this Page page, MelonPreferences_Category category)
        {
            if (category == null) return page;
            Menu.HideCategory(category.Identifier);
            // Each label lambda captures its own entry, since foreach gives every iteration a
            // fresh variable.
            foreach (var e in category.Entries)
                if (e != null && !e.IsHidden)
                    page.Entry(e.Raw, () => e.DisplayName);
            return page;
        }
    }
}
