/*
 * The start: plays the host's part for the Scroll Counter plug-in. It builds the world as the game has it at 0 s, loads
 * the plug-ins as BepInEx would, raises the map's scene load, runs frames as Unity would and plays the scenario file
 * named on its command line (format in sample.scenario). It prints the plug-in's log, one line whenever the counter
 * changes and, in host mode, each message the host sends as the other peer receives it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

static class Program
{
    /// <summary>Seconds per frame; a power of two, so frame times add up exactly.</summary>
    const float Frame = 1f / 32f;
    /// <summary>
    /// The same name HostInfo sends and registers under, so in "net host" mode the handler
    /// registered on _peer receives each message the plug-in shares.
    /// </summary>
    const string HostMessage = "ScrollCounter.Host";
    /// <summary>
    /// The current run's canvas, or null after "leave" until the next "run"; each frame, Main looks
    /// for the counter directly under it.
    /// </summary>
    static GameObject _map;
    /// <summary>
    /// Clock time when the current cycle began; the run's CycleTime is measured from it, so "cycle"
    /// and "run" both set it back to zero.
    /// </summary>
    static float _cycleStart;
    /// <summary>
    /// Chests in the order they were created; "open" destroys the oldest, and an "open" with none
    /// left throws from Dequeue.
    /// </summary>
    static readonly Queue<ArtifactChest> Chests = new();
    /// <summary>The other player's messaging: the client of a host, or the host of a client.</summary>
    static CustomMessagingManager _peer;

    /// <summary>
    /// Returns 2 on wrong usage and 0 when an "end" line comes due; the frame loop has no other
    /// exit.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: ScrollCounter.Example SCENARIO"); return 2; }
        // With the invariant culture, float.Parse reads "0.5" and the F2 and 0.## formats write a
        // dot on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // Everything after '#' is dropped, words are split on spaces and blank lines vanish: "at
        // 1.5 chest # first" gives ["at", "1.5", "chest"].
        var lines = File.ReadAllLines(args[0]).Select(l => l.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(w => w.Length > 0).ToList();
        // Setup lines are those before the first "at" or "end"; they run at 0 s, before the
        // plug-in loads.
        var setup = lines.TakeWhile(w => w[0] != "at" && w[0] != "end").ToList();
        // Timed lines are "at T words..." or "end T": "at T" is cut off, while "end" keeps its
        // keyword to be recognised; OrderBy is stable, so lines with equal times keep file order.
        var timed = lines.Skip(setup.Count).Select(w => (at: float.Parse(w[1]), words: w[0] == "end" ? w : w[2..]))
            .OrderBy(t => t.at).ToList();

        // the world at 0 s: the player, the artifact manager, the map's sprite and font, its UI and a run in cycle 1
        SingletonPersistent<LocalPlayer>.Instance = new GameObject("LocalPlayer").AddComponent<LocalPlayer>();
        NetworkSingleton<ArtifactManager>.Instance = new GameObject("ArtifactManager").AddComponent<ArtifactManager>();
        new Sprite { name = "ui_ping_artifact" };
        new TMP_FontAsset { name = "IrishGrover-Regular SDF", material = new Material() };
        // The first run exists before the setup lines, since "cycle" and the run checks in the
        // loop need a RunManager.
        NewRun();
        setup.ForEach(Do);
        // Loaded only after the setup lines, so the plug-in's first look finds the quests, chests
        // and events they made.
        IL2CPPChainloader.Instance.LoadPlugin(typeof(ScrollCounter.BepInExPlugin.Plugin));
        // Raised after the plug-in has loaded, so anything it hooks on scene load runs now.
        SceneManager.LoadScene("Map");
        if (setup.Any(w => w[0] == "menu")) MenuPlayer.PrintPages();

        string last = null;
        int next = 0;
        // One iteration per frame of 1/32 s; times come from frame * Frame rather than a running
        // sum, so frame 48 is exactly 1.5 s.
        for (int frame = 0; ; frame++)
        {
            Time.unscaledTime = frame * Frame;
            // Every line due by this frame's time runs before the updates: "at 0.03" runs on frame
            // 1 at 0.03125. An "end" returns at once, skipping later lines and this frame's
            // updates.
            for (; next < timed.Count && timed[next].at <= Time.unscaledTime; next++)
                if (timed[next].words[0] == "end") return 0;
                else Do(timed[next].words);
            var run = NetworkSingleton<RunManager>.Instance;
            // E.g. a "cycle" at 2 s and a frame at 3.5 s give CycleTime 1.5.
            if (run != null) run.CycleTime = Time.unscaledTime - _cycleStart;
            // Calls Update by reflection, public or not, on each enabled behaviour whose object is
            // active in the hierarchy; WasCollected skips objects already destroyed.
            foreach (var b in Resources.FindObjectsOfTypeAll<MonoBehaviour>())
                if (!b.WasCollected && b.enabled && b.gameObject.activeInHierarchy)
                    b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(b, null);
            // The counter is the map canvas's direct child named "ScrollCounter"; with no map or
            // no such child, Describe gives "no counter".
            var now = Describe(_map?.transform.Find("ScrollCounter")?.TryCast<RectTransform>());
            // Only a change is printed, so a counter that stays the same prints once.
            if (now != last) Print((run != null ? $"cycle {run.Cycle}" : "no run") + ": " + now);
            last = now;
        }
    }

    /// <summary>
    /// Stamps the clock seven wide with two decimals, as "[   1.50]".
    /// </summary>
    internal static void Print(string line) => Console.WriteLine($"[{Time.unscaledTime,7:F2}] {line}");

    /// <summary>
    /// Expects children "Icon" with an Image and "Count" with a TMP_Text; 0.## drops trailing
    /// zeros, so a scale of 1 prints x1 and 1.5 prints x1.5.
    /// </summary>
    internal static string Describe(RectTransform root)
    {
        if (root == null) return "no counter";
        // The icon reads "none" when it is disabled or has no sprite, else the sprite's name.
        var icon = root.Find("Icon").GetComponent<Image>();
        return $"{(root.gameObject.activeSelf ? "shown" : "hidden")} \"{root.Find("Count").GetComponent<TMP_Text>().text}\" " +
               $"at ({root.anchoredPosition.x:0.##}, {root.anchoredPosition.y:0.##}) x{root.localScale.x:0.##} " +
               $"icon {(icon.enabled && icon.sprite != null ? icon.sprite.name : "none")}";
    }

    /// <summary>
    /// Plays one scenario line, keyword first; an unknown keyword throws FormatException, which
    /// nothing in Main catches.
    /// </summary>
    static void Do(string[] w)
    {
        var run = NetworkSingleton<RunManager>.Instance;
        switch (w[0])
        {
            case "menu": MenuPlayer.Load(); break;
            case "net":
                // "net host" makes a listening server, any other word a client; _peer is a
                // separate messaging manager standing for the other player.
                var nm = NetworkManager.Singleton = new GameObject("NetworkManager").AddComponent<NetworkManager>();
                nm.IsListening = true;
                nm.IsServer = w[1] == "host";
                _peer = new CustomMessagingManager();
                // Only a host's peer listens; the handler reads the whole message and prints each
                // byte in decimal.
                if (nm.IsServer) _peer.RegisterNamedMessageHandler(HostMessage, (sender, reader) =>
                {
                    var bytes = new Il2CppStructArray<byte>(reader.Length);
                    reader.ReadBytesSafe(ref bytes, reader.Length);
                    Print($"peer received {HostMessage}: {string.Join(" ", Enumerable.Range(0, bytes.Length).Select(i => bytes[i]))}");
                });
                break;
            case "quests":
                var challenges = SingletonPersistent<LocalPlayer>.Instance.GetChallengeManager();
                // Each of the three flags is completed only when its word is exactly "1".
                challenges.SetCompleted(ChallengeId.ChargerQuest1, w[1] == "1");
                challenges.SetCompleted(ChallengeId.ChargerQuest2, w[2] == "1");
                challenges.SetCompleted(ChallengeId.RepeatingScrollRemover, w[3] == "1");
                break;
            case "spawned": NetworkSingleton<ArtifactManager>.Instance.spawnedArtifacts = int.Parse(w[1]); break;
            case "event":
            case "repeat":
                // Both kinds take a minimum and a maximum start time, parsed as floats.
                var ev = w[0] == "event" ? new ArtifactRunEvent() : new RepeatingArtifactRunEvent();
                ev.minStartTime = float.Parse(w[1]);
                ev.maxStartTime = float.Parse(w[2]);
                RunEventRepository.Get().Add(ev);
                break;
            case "chest": Chests.Enqueue(new GameObject("ArtifactChest").AddComponent<ArtifactChest>()); break;
            case "open": Object.Destroy(Chests.Dequeue().gameObject); break;
            // Starts the next cycle of the current run, and CycleTime counts again from zero.
            case "cycle": run.Cycle++; _cycleStart = Time.unscaledTime; break;
            // Ends the run and starts a fresh one in cycle 1 on a new map canvas.
            case "run": EndRun(); NewRun(); break;
            case "leave": EndRun(); break;
            case "set":
                // "set KEY VALUE" converts the text to the entry's own setting type with the
                // invariant culture before storing it.
                var entry = MelonPreferences.GetCategory("ScrollCounter").GetEntry(w[1]);
                entry.BoxedValue = Convert.ChangeType(w[2], entry.Raw.SettingType, CultureInfo.InvariantCulture);
                break;
            case "hostinfo":
                // The bytes after the keyword form one message; byte.Parse throws on a value
                // outside 0 to 255.
                var message = new Il2CppStructArray<byte>(w.Length - 1);
                for (int i = 1; i < w.Length; i++) message[i - 1] = byte.Parse(w[i]);
                using (var writer = new FastBufferWriter(message.Length, Allocator.Temp))
                {
                    writer.WriteBytesSafe(message, message.Length);
                    _peer.SendNamedMessageToAll(HostMessage, writer, NetworkDelivery.Reliable);
                }
                break;
            case "edit": MenuPlayer.Edit(); break;
            case "drag": MenuPlayer.Drag(float.Parse(w[1]), float.Parse(w[2])); break;
            case "size": MenuPlayer.Resize(float.Parse(w[1])); break;
            case "reset": MenuPlayer.Reset(); break;
            case "close": MenuPlayer.Close(); break;
            default: throw new FormatException("unknown scenario line: " + string.Join(" ", w));
        }
    }

    /// <summary>A run in cycle 1 on a new map: a canvas with the spell slots and, at the bottom right, the panel of
    /// collected scrolls, whose images reach 125 up.</summary>
    static void NewRun()
    {
        // A new RunManager starts with whatever Cycle the class gives it, and the cycle clock
        // restarts now.
        NetworkSingleton<RunManager>.Instance = new GameObject("RunManager").AddComponent<RunManager>();
        _cycleStart = Time.unscaledTime;
        _map = new GameObject("MapCanvas");
        var canvas = _map.AddComponent<RectTransform>();
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        _map.AddComponent<Canvas>();
        UiChild(canvas, "SpellSlots", new Vector2(0.5f, 0f), new Vector2(0f, 20f), new Vector2(600f, 100f)).gameObject.AddComponent<SpellSlotsDisplay>();
        // Anchored bottom right, 20 in from each edge and 120 tall, so the panel spans y 20 to 140
        // with its middle at 80.
        var panel = UiChild(canvas, "Artifacts_Panel", new Vector2(1f, 0f), new Vector2(-20f, 20f), new Vector2(400f, 120f));
        panel.gameObject.AddComponent<Image>();
        // Scrolls sit 20, 120 and 220 from the panel's left edge; centred at y 80 and 90 tall,
        // they span 35 to 125, which is where the summary's 125 comes from.
        for (int i = 0; i < 3; i++)
            UiChild(panel, "Scroll", new Vector2(0f, 0.5f), new Vector2(20f + 100f * i, 0f), new Vector2(90f, 90f)).gameObject.AddComponent<Image>();
    }

    /// <summary>
    /// Anchors and pivot share one point, so position is the offset from that point of the parent
    /// to the same point of the child.
    /// </summary>
    static RectTransform UiChild(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size)
    {
        var rt = new GameObject(name).AddComponent<RectTransform>();
        // With worldPositionStays false, the values set next are taken relative to the parent.
        rt.SetParent(parent, false);
        rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
        return rt;
    }

    /// <summary>The run ends: its map's UI and chests go with it.</summary>
    static void EndRun()
    {
        // Main then prints "no run: no counter", since both the map and the RunManager are gone.
        Object.Destroy(_map);
        _map = null;
        while (Chests.Count > 0) Object.Destroy(Chests.Dequeue().gameObject);
        // The ?. lets a second "leave" pass with no run left.
        Object.Destroy(NetworkSingleton<RunManager>.Instance?.gameObject);
        NetworkSingleton<RunManager>.Instance = null;
    }
}

/// <summary>The player at the Mod Menu. Only a scenario with "menu" calls it, so only then is BrigadeModMenu loaded.</summary>
static class MenuPlayer
{
    /// <summary>
    /// Only "menu" as a setup line loads the menu before the Scroll Counter plug-in; as a timed
    /// line it loads later.
    /// </summary>
    internal static void Load() => IL2CPPChainloader.Instance.LoadPlugin(typeof(BrigadeModMenu.Plugin));

    /// <summary>
    /// A button row prints each label in brackets; an entry row prints its label and current value.
    /// </summary>
    internal static void PrintPages()
    {
        foreach (var page in BrigadeModMenu.Menu.Pages)
        {
            Console.WriteLine($"menu page \"{page.Title}\" ({page.Id}):");
            foreach (var row in page.Rows)
                Console.WriteLine("  " + (row.Buttons != null ? string.Join(" ", row.Buttons.Select(b => $"[{b.Label}]"))
                    : $"{row.Label()} = {Convert.ToString(row.Entry.BoxedValue, CultureInfo.InvariantCulture)}"));
        }
    }

    internal static void Edit()
    {
        // Throws if the page or the button is missing; after pressing, the editor's preview copy
        // is described like the live counter.
        BrigadeModMenu.Menu.Pages.Find(p => p.Id == "ScrollCounter").Press("Edit Position & Size");
        Program.Print("editor preview: " + Program.Describe(BrigadeModMenu.HudEditor.Preview));
    }

    /// <summary>
    /// Drag, Resize, Reset and Close act on the element that the last Edit opened.
    /// </summary>
    internal static void Drag(float dx, float dy) => BrigadeModMenu.HudEditor.Drag(dx, dy);
    internal static void Resize(float size) => BrigadeModMenu.HudEditor.Resize(size);
    internal static void Reset() => BrigadeModMenu.HudEditor.Reset();
    internal static void Close() => BrigadeModMenu.HudEditor.Close();
}
