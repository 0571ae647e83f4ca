/*
 * Drives the example host through the Mod Menu page and the HUD editor and checks what it prints:
 * the page's rows in order, where drags, size changes and a reset put the counter, the values
 * saved to the config, and that the editor holds a hidden counter visible.
 */
using Xunit;

namespace ScrollCounter.Tests
{
    /// <summary>The Mod Menu page and the HUD editor on the counter.</summary>
    public class MenuTests
    {
        [Fact]
        public void The_mod_menu_page_lists_the_settings_and_the_editor_button_in_order()
        {
            var run = Example.Play("menu\nend 1");
            Assert.Contains("menu page \"Scroll Counter\" (ScrollCounter):\n  Show Scroll Counter = True\n  Show Exact Count = True\n" +
                            "  Hide When None = False\n  [Edit Position & Size]\n  Size = 1\n  Move Left / Right = 0\n  Move Up / Down = 0\n",
                run.Output.Replace("\r", ""));
        }

        [Fact]
        public void The_hud_editor_moves_sizes_and_resets_the_counter_within_the_settings_ranges()
        {
            var run = Example.Play("menu\nat 1 edit\nat 2 drag -100 40\nat 3 drag -9000 -5000\nat 4 size 1.5\nat 5 reset\n" +
                                   "at 6 drag -100 40\nend 7");
            Assert.Contains("[   1.00] editor preview: shown \"1-2\" at (-50, 130) x1 icon ui_ping_artifact", run.Output);
            Assert.Contains("[   2.00] cycle 1: shown \"0\" at (-150, 185) x1", run.Output);
            // This drag goes past the settings' lower bounds, so the counter stops at offsets
            // -5000 and -2000 from its default spot at (-50, 145).
            Assert.Contains("[   3.00] cycle 1: shown \"0\" at (-5050, -1855) x1", run.Output);
            Assert.Contains("[   4.00] cycle 1: shown \"0\" at (-5050, -1855) x1.5", run.Output);
            Assert.Contains("[   5.00] cycle 1: shown \"0\" at (-50, 145) x1", run.Output);
            // The first three settings are the on/off switches, so this checks only Size and the
            // two offsets left by the last drag.
            Assert.Equal(new[] { "Size = 1", "OffsetX = -100", "OffsetUp = 40" }, run.Settings[3..]);
        }

        [Fact]
        public void The_live_counter_is_held_visible_while_editing_and_hidden_again_after_close()
        {
            var run = Example.Play("menu\nat 0 set Enabled false\nat 1 edit\nat 3 close\nend 4");
            // Closing at 3 shows up at the next counter line, at 3.50, which is hidden again
            // because Enabled is still false.
            Assert.Equal(new[] { "0.00 hidden ", "1.00 0", "3.50 hidden 0" }, run.Counts);
        }
    }
}
