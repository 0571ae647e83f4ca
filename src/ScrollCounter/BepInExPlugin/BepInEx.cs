/*
 * Registers the mod as a BepInEx plugin with a soft dependency on BrigadeModMenu. Load hands the
 * mod and Runner to MelonCompat.Start, and Runner's Update drives the mod every frame.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using MelonLoader;
using UnityEngine;

[assembly: MelonInfo(typeof(ScrollCounter.ScrollCounterMod), "Scroll Counter", "1.2.1", "Scroll Counter Author", null)]
[assembly: MelonGame("Hadashi", "Brigade")]
[assembly: MelonOptionalDependencies("BrigadeModMenu")]

namespace ScrollCounter.BepInExPlugin
{
    [BepInPlugin(Guid, "Scroll Counter", "1.2.1")]
    [BepInDependency("BrigadeModMenu", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BasePlugin
    {
        public const string Guid = "SpellBrigade.ScrollCounter";
        public override void Load() => MelonCompat.Start<ScrollCounterMod, Runner>(this, Guid);
    }

    public class Runner : MonoBehaviour
    {
        /// <summary>
        /// IL2CPP-injected components need this native-pointer constructor.
        /// </summary>
        public Runner(System.IntPtr ptr) : base(ptr) { }
        private void Update() => MelonCompat.Update();
    }
}
