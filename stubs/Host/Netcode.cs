/*
 * Stand-in for Unity Netcode for GameObjects and Unity.Collections: the network manager's role flags, and named
 * messages delivered between the messaging managers of this one process.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; set; }
        public bool IsListening { get; set; }
        public bool IsServer { get; set; }
        public CustomMessagingManager CustomMessagingManager { get; } = new();
    }

    public class CustomMessagingManager : Il2CppObjectBase
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        static readonly List<CustomMessagingManager> Managers = new();
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new();

        public CustomMessagingManager() => Managers.Add(this);

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        /// <summary>Every other manager with a handler for the name gets the bytes written so far.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery)
        {
            var bytes = messageStream.ToArray();
            foreach (var m in Managers.ToArray())
                if (m != this && m._handlers.TryGetValue(messageName, out var handler)) handler(0, new FastBufferReader(bytes));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly byte[] _buffer;
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1) => _buffer = new byte[Math.Max(size, maxSize)];
        public int Position { get; private set; }

        /// <summary>Writes size bytes of value from offset; past the buffer's end it throws.</summary>
        public void WriteBytesSafe(Il2CppStructArray<byte> value, int size = -1, int offset = 0)
        {
            if (size < 0) size = value.Length - offset;
            for (int i = 0; i < size; i++) _buffer[Position++] = value[offset + i];
        }

        public byte[] ToArray() => _buffer[..Position];
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] _data;
        internal FastBufferReader(byte[] data) => _data = data;
        public int Length => _data.Length;
        public int Position { get; private set; }

        /// <summary>Reads size bytes into value from offset; past the message's end it throws.</summary>
        public void ReadBytesSafe(ref Il2CppStructArray<byte> value, int size, int offset = 0)
        {
            if (Position + size > Length) throw new OverflowException("reading past the end of the message");
            for (int i = 0; i < size; i++) value[offset + i] = _data[Position++];
        }
    }
}
