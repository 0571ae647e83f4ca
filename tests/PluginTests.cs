/*
 * Runs the example host on short scenarios and checks the plug-in's start. It checks the ready log
 * line, a first count with no menu page and no warnings or errors, and the six settings written to
 * the config file in order. It also checks that Size is clamped both when set during a run and
 * when read back from a saved file.
 */
using System.IO;
using Xunit;

namespace ScrollCounter.Tests
{
    /// <summary>The plug-in loads and runs, and its settings live in its BepInEx config file.</summary>
    public class PluginTests
    {
        [Fact]
        public void Load_starts_the_mod_and_the_runner_drives_it_without_the_mod_menu()
        {
            var run = Example.Play("end 1");
            Assert.Contains("[Info   :Scroll Counter] ready", run.Output);
            // the runner's Update reached the mod: events were looked up and the counter was built and counted
            Assert.Contains("scroll chest events: none found", run.Output);
            Assert.Equal(new[] { "0.00 0" }, run.Counts);
            Assert.DoesNotContain("menu page", run.Output);
            Assert.DoesNotContain("Warning", run.Output);
            Assert.DoesNotContain("Error", run.Output);
        }

        [Fact]
        public void Settings_are_bound_in_the_config_file_and_a_set_value_is_clamped()
        {
            // Size 5 is above the upper bound, so it is stored as 2 and the counter is drawn at
            // x2.
            var run = Example.Play("at 1 set Size 5\nend 2");
            Assert.StartsWith("[ScrollCounter]", run.Config);
            Assert.Equal(new[] { "Enabled = true", "ShowExact = true", "HideWhenNone = false", "Size = 2", "OffsetX = 0", "OffsetUp = 0" },
                run.Settings);
            Assert.Contains("[   1.00] cycle 1: shown \"0\" at (-50, 145) x2", run.Output);
        }

        [Fact]
        public void Saved_values_are_read_back_at_the_next_start_and_clamped()
        {
            var run = new Example();
            Directory.CreateDirectory(Path.Combine(run.Folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(run.Folder, "BepInEx", "config", "SpellBrigade.ScrollCounter.cfg"),
                "[ScrollCounter]\nSize = 9\nOffsetX = -30\nOffsetUp = -10\n");
            run.Run("end 1");
            // The default spot (-50, 145) plus OffsetX -30 and OffsetUp -10 gives (-80, 135),
            // while the saved Size 9 comes back clamped to 2.
            Assert.Contains("shown \"0\" at (-80, 135) x2", run.Output);
            Assert.Contains("Size = 2", run.Settings);
            Assert.Contains("OffsetX = -30", run.Settings);
        }
    }
}
