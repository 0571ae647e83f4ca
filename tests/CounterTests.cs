using Xunit;

namespace ScrollCounter.Tests
{
    /// <summary>The counter on the map, the chest events and the host's answer.</summary>
    public class CounterTests
    {
        [Fact]
        public void The_counter_sits_above_the_scrolls_panel_and_follows_the_settings()
        {
            var run = Example.Play("at 1 set Size 1.5\nat 2 set OffsetX -200\nat 2 set OffsetUp 10\nat 3 set Enabled false\nend 4");
            // the panel's scroll images reach 125 up; the counter sits 20 above them, 50 in from the corner
            Assert.Contains("[   0.00] cycle 1: shown \"0\" at (-50, 145) x1 icon ui_ping_artifact", run.Output);
            Assert.Contains("[   1.00] cycle 1: shown \"0\" at (-50, 145) x1.5 icon ui_ping_artifact", run.Output);
            Assert.Contains("[   2.00] cycle 1: shown \"0\" at (-250, 155) x1.5 icon ui_ping_artifact", run.Output);
            Assert.Contains("[   3.00] cycle 1: hidden", run.Output);
        }

        const string Events = "event 60 60\nevent 100 160\nevent 200 260\nat 61 chest\nat 120 chest\n";

        [Fact]
        public void A_range_shows_while_a_window_is_open_and_exact_counts_at_once()
        {
            // a fixed event claims the chest at 61; the first window spawns a chest, the second does not
            var range = Example.Play(Events + "at 0 set ShowExact false\nend 270");
            Assert.Contains("scroll chest events: timed 60-60s, timed 100-160s, timed 200-260s", range.Output);
            Assert.Equal(new[] { "0.00 0", "61.00 1", "100.00 1-2", "161.25 2", "200.00 2-3", "261.25 2" }, range.Counts);
            Assert.Equal(new[] { "0.00 0", "61.00 1", "120.00 2" }, Example.Play(Events + "end 270").Counts);
        }

        [Fact]
        public void A_repeating_event_counts_only_on_cycles_2_4_8()
        {
            var run = Example.Play("quests 0 0 1\nrepeat 10 20\nat 0 set ShowExact false\nat 30 cycle\nat 45 chest\nat 55 open\n" +
                                   "at 60 cycle\nat 75 chest\nat 85 open\nat 90 cycle\nat 120 cycle\nat 150 cycle\nat 180 cycle\nat 210 cycle\nend 235");
            // cycle 2 (from 30 s) spawns its chest; cycle 3 (60 s) has no window; cycle 4 (90 s) lets it pass;
            // cycles 5 to 7 have no window; cycle 8 (210 s) has one again
            Assert.Equal(new[] { "0.00 0", "40.00 0-1", "51.25 1", "55.00 0", "75.00 1", "85.00 0", "100.00 0-1", "111.25 0",
                "220.00 0-1", "231.25 0" }, run.Counts);
        }

        [Fact]
        public void A_listening_host_sends_its_state_every_two_seconds()
        {
            var run = Example.Play("net host\nquests 1 0 1\nspawned 2\nend 4.5");
            Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(run.Output, @"\[   [024]\.00\] peer received ScrollCounter.Host: 1 0 1 2").Count);
        }

        [Fact]
        public void A_client_trusts_the_hosts_answer_and_drops_a_short_message()
        {
            // spawned 0 counts the window; 1 needs Quest 1; 3 never; "1 0" is too short to change anything
            var run = Example.Play("net client\nevent 10 100\nat 0 set ShowExact false\nat 1 chest\nat 5 hostinfo 0 0 0 0\n" +
                                   "at 20 hostinfo 0 0 0 1\nat 30 hostinfo 1 0 0 1\nat 40 hostinfo 1 1 1 3\nat 50 hostinfo 1 0\nend 60");
            Assert.Equal(new[] { "0.00 0", "1.00 1", "10.00 1-2", "20.00 1", "30.00 1-2", "40.00 1" }, run.Counts);
            Assert.DoesNotContain("Warning", run.Output);
        }

        [Fact]
        public void Hide_when_none_hides_while_no_chest_is_there_or_can_come()
        {
            var run = Example.Play("event 10 20\nat 0 set HideWhenNone true\nat 30 chest\nat 35 open\nend 36");
            Assert.Equal(new[] { "0.00 0", "21.25 hidden 0", "30.00 1", "35.00 hidden 0" }, run.Counts);
        }

        [Fact]
        public void A_new_run_starts_over_with_the_counter_rebuilt_on_its_map()
        {
            var run = Example.Play("event 5 20\nat 0 set HideWhenNone true\nat 10 chest\nat 12 open\nat 30 leave\nat 31 run\nend 32");
            Assert.Equal(new[] { "0.00 0", "10.00 1", "12.00 hidden 0", "31.00 0" }, run.Counts);
            Assert.Contains("[  30.00] no run: no counter", run.Output);
        }
    }
}
