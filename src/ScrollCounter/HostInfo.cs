/*
 * Tracks whether the host has finished the three charger and scroll quests and how many artifacts
 * it has spawned, so that every peer can use the host's values. Tick is the only entry point. When
 * there is no session, or this peer is the server, it reads the values from the local game. A
 * listening server also broadcasts them as a four-byte named message. A client instead registers
 * OnMessage once per messaging manager, and OnMessage overwrites the same static properties. Any
 * exception inside Tick pauses it for five seconds.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Unity.Collections;
using Unity.Netcode;

namespace ScrollCounter
{
    static class HostInfo
    {
        /// <summary>
        /// The message name ties the sender and the handler together, so both sides must use the
        /// same string.
        /// </summary>
        const string Message = "ScrollCounter.Host";
        const ChallengeId Quest1 = ChallengeId.ChargerQuest1;
        const ChallengeId Quest2 = ChallengeId.ChargerQuest2;
        const ChallengeId QuestRepeat = ChallengeId.RepeatingScrollRemover;

        /// <summary>
        /// Pointer of the messaging manager the handler was last registered on; a different pointer
        /// means a new or restarted session.
        /// </summary>
        static IntPtr _messaging;
        /// <summary>
        /// _nextSend limits broadcasts to one per two seconds, and _retryAt holds off Tick after a
        /// failure.
        /// </summary>
        static float _nextSend, _retryAt;
        /// <summary>
        /// Converted only once and reused for every later registration.
        /// </summary>
        static CustomMessagingManager.HandleNamedMessageDelegate _handler;

        /// <summary>False while we have no data from a host (host itself, single player, no server)</summary>
        internal static bool Known { get; private set; }
        internal static bool HostQuest1 { get; private set; }
        internal static bool HostQuest2 { get; private set; }
        internal static bool HostQuestRepeat { get; private set; }
        internal static int HostSpawned { get; private set; }

        /// <summary>
        /// Quest flags keep their old values; only Known and the spawned count are cleared.
        /// </summary>
        internal static void Reset() { Known = false; HostSpawned = 0; }

        internal static void Tick()
        {
            if (Time.unscaledTime < _retryAt) return;
            try
            {
                var nm = NetworkManager.Singleton;
                bool online = nm != null && nm.IsListening;
                // A server that is not listening only reads local values, and only a listening
                // server shares them.
                if (!online || nm.IsServer) { ReadLocal(); if (online) Share(nm); return; }
                Listen(nm);
            }
            catch (Exception e) { ScrollCounterMod.Log.Warning("host info: " + e.Message); _retryAt = Time.unscaledTime + 5f; }
        }

        static void ReadLocal()
        {
            var challenges = SingletonPersistent<LocalPlayer>.Instance?.GetChallengeManager();
            if (challenges == null) return;
            HostQuest1 = challenges.IsCompleted(Quest1);
            HostQuest2 = challenges.IsCompleted(Quest2);
            HostQuestRepeat = challenges.IsCompleted(QuestRepeat);
            var artifacts = NetworkSingleton<ArtifactManager>.Instance;
            // With no artifact manager the count is 0, yet Known still becomes true.
            HostSpawned = artifacts != null ? artifacts.GetAmountOfSpawnedArtifacts() : 0;
            Known = true;
        }

        static void Share(NetworkManager nm)
        {
            if (Time.unscaledTime < _nextSend) return;
            _nextSend = Time.unscaledTime + 2f;

            var manager = nm.CustomMessagingManager;
            if (manager == null) return;
            var bytes = new Il2CppStructArray<byte>(4);
            bytes[0] = (byte)(HostQuest1 ? 1 : 0);
            bytes[1] = (byte)(HostQuest2 ? 1 : 0);
            bytes[2] = (byte)(HostQuestRepeat ? 1 : 0);
            // The count must fit in one byte, so 300 is sent as 255 and a negative value as 0.
            bytes[3] = (byte)Mathf.Clamp(HostSpawned, 0, 255);
            // Capacity and maximum are both 4, which matches the four bytes written; the finally
            // block releases the writer even if sending throws.
            var writer = new FastBufferWriter(4, Allocator.Temp, 4);
            try
            {
                writer.WriteBytesSafe(bytes, 4, 0);
                manager.SendNamedMessageToAll(Message, writer, NetworkDelivery.Reliable);
            }
            finally { writer.Dispose(); }
        }

        static void Listen(NetworkManager nm)
        {
            var manager = nm.CustomMessagingManager;
            // The same manager means the handler is already registered, so there is nothing to do.
            if (manager == null || manager.Pointer == _messaging) return;
            // moved or restarted session: register once, stop trusting the old answer until it reports
            _handler ??= DelegateSupport.ConvertDelegate<CustomMessagingManager.HandleNamedMessageDelegate>(
                (Action<ulong, FastBufferReader>)OnMessage);
            manager.RegisterNamedMessageHandler(Message, _handler);
            _messaging = manager.Pointer;
            // Until the host's first message arrives on the new manager, the old values are not
            // trusted.
            Known = false;
        }

        static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                // A message shorter than four bytes, such as a two-byte one, is ignored, and the
                // previous values stay.
                if (reader.Length - reader.Position < 4) return;
                var bytes = new Il2CppStructArray<byte>(4);
                reader.ReadBytesSafe(ref bytes, 4, 0);
                HostQuest1 = bytes[0] != 0;
                HostQuest2 = bytes[1] != 0;
                HostQuestRepeat = bytes[2] != 0;
                // A single byte, so the count read is always between 0 and 255.
                HostSpawned = bytes[3];
                Known = true;
            }
            catch (Exception e) { ScrollCounterMod.Log.Warning("host info message: " + e.Message); }
        }
    }
}
