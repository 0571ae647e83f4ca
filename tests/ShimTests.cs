/*
 * Loads a small mod written against the MelonLoader API by the same BepInEx route the Scroll
 * Counter takes, then checks the shim. The checks cover categories and entries, value clamping and
 * change events, saving to the config file, and finding a loaded mod by name. They also cover
 * scene hooks that go on after one throws, and the ModMenuCompat helpers that put entries or a
 * whole category on a Mod Menu page. xUnit builds ShimLoaded once for the test class, and it
 * deletes any left-over config file first, so the entries start from their defaults.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using BrigadeModMenu;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine.SceneManagement;
using Xunit;

namespace ScrollCounter.Tests
{
    [BepInPlugin("Tests.Shim", "Shim Test", "1.0.0")]
    public class ShimPlugin : BasePlugin
    {
        /// <summary>
        /// The id here is the plug-in's GUID; the tests look up the plug-in and the config file
        /// Tests.Shim.cfg under the same id.
        /// </summary>
        public override void Load() => MelonCompat.Start<ShimMod, BepInExPlugin.Runner>(this, "Tests.Shim");
    }

    /// <summary>A mod of its own, loaded as BepInEx loads the Scroll Counter, with a failing scene-load hook.</summary>
    public class ShimMod : MelonMod
    {
        internal static MelonPreferences_Category Category;
        internal static bool SceneInitialized;

        public override void OnInitializeMelon()
        {
            Category = MelonPreferences.CreateCategory("ShimTest", "Shim Test");
            Category.CreateEntry("Count", 3, "Count Shown", validator: new ValueRange<int>(0, 10));
            // A hidden entry, so listing the whole category on a page leaves it out.
            Category.CreateEntry("Secret", "x", is_hidden: true);
        }

        /// <summary>
        /// Throws on purpose, so the test can check that the error is logged and
        /// OnSceneWasInitialized still runs.
        /// </summary>
        public override void OnSceneWasLoaded(int buildIndex, string sceneName) => throw new InvalidOperationException("load hook failed");
        public override void OnSceneWasInitialized(int buildIndex, string sceneName) => SceneInitialized = true;
    }

    public sealed class ShimLoaded
    {
        public ShimLoaded()
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.Delete(Path.Combine(Paths.ConfigPath, "Tests.Shim.cfg"));
            IL2CPPChainloader.Instance.LoadPlugin(typeof(ShimPlugin));
        }
    }

    /// <summary>The shim's surface for mods, and the glue to the Mod Menu.</summary>
    public class ShimTests : IClassFixture<ShimLoaded>
    {
        [Fact]
        public void Preferences_entries_and_plugins_are_reached_through_the_shim()
        {
            // Creating an existing category returns the same object and keeps its first display
            // name.
            Assert.Same(ShimMod.Category, MelonPreferences.CreateCategory("ShimTest", "Another Name"));
            Assert.Equal("Shim Test", MelonPreferences.GetCategory("ShimTest").DisplayName);
            var count = ShimMod.Category.GetEntry<int>("Count");
            Assert.True(ShimMod.Category.HasEntry("Count"));
            // Asking for the int entry as a string gives null rather than a converted entry.
            Assert.Null(ShimMod.Category.GetEntry<string>("Count"));

            object changedFrom = null, changedTo = null;
            count.OnEntryValueChangedUntyped.Subscribe((from, to) => { changedFrom = from; changedTo = to; });
            // 12 is past the validator's upper bound of 10, so the stored value becomes 10 and the
            // change event reports 3 to 10.
            count.BoxedValue = 12;
            Assert.Equal((3, 10, 10), ((int)changedFrom, (int)changedTo, (int)count.Raw.BoxedValue));
            count.ResetToDefault();
            MelonPreferences.Save();
            Assert.Contains("Count = 3", File.ReadAllText(Path.Combine(Paths.ConfigPath, "Tests.Shim.cfg")));

            // The lookup matches the display name whatever its case and gives the chainloader's
            // entry for the plug-in.
            Assert.Same(IL2CPPChainloader.Instance.Plugins["Tests.Shim"], MelonBase.FindMelon("SHIM TEST", null));
            Assert.Null(MelonBase.FindMelon("Not Loaded", null));
        }

        [Fact]
        public void A_failing_scene_hook_is_logged_and_the_next_hook_still_runs()
        {
            var log = new StringWriter();
            var console = Console.Out;
            // The log goes to the console, so it is captured here and the real console is put back
            // in finally, even if loading throws.
            Console.SetOut(log);
            try { SceneManager.LoadScene("Map"); }
            finally { Console.SetOut(console); }
            Assert.Contains("[Error  :Shim Test] System.InvalidOperationException: load hook failed", log.ToString());
            Assert.True(ShimMod.SceneInitialized);
        }

        [Fact]
        public void ModMenuCompat_adds_an_entry_with_its_label_and_skips_a_null_one()
        {
            var page = Menu.AddPage("ShimTest.Entry", "Entry");
            // A null entry adds no row and hands the page back, so calls can still be chained.
            Assert.Same(page, ModMenuCompat.Entry(page, null));
            Assert.Empty(page.Rows);
            // The third argument replaces the entry's own display name as the row label.
            ModMenuCompat.Entry(ModMenuCompat.Entry(page, ShimMod.Category.GetEntry("Count")), ShimMod.Category.GetEntry("Secret"), () => "Own");
            Assert.Equal(new[] { "Count Shown", "Own" }, page.Rows.Select(r => r.Label()));
            Assert.Same(ShimMod.Category.GetEntry("Count").Raw, page.Rows[0].Entry);
        }

        [Fact]
        public void ModMenuCompat_lists_a_category_as_its_visible_entries_and_hides_it_from_the_menu()
        {
            var page = Menu.AddPage("ShimTest.Category", "Category").Category(ShimMod.Category);
            Assert.Contains("ShimTest", Menu.HiddenCategories);
            Assert.Equal(new[] { "Count Shown" }, page.Rows.Select(r => r.Label()));
        }
    }
}
