// Stand-in for the engine's netcode (Unity.Netcode) and its native collections (Unity.Collections).
// Only the members that src/ and the example call; messages travel through a plain in-memory transport.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public class NetworkBehaviour : MonoBehaviour { }
    public class NetworkObject : MonoBehaviour { }
    public enum NetworkDelivery { ReliableSequenced }
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public bool IsServer { get; private set; }

        public void StartHost() => Begin(true, ServerClientId);
        public void StartClient() => Begin(false, 1);

        void Begin(bool server, ulong clientId)
        {
            IsServer = server;
            CustomMessagingManager = new CustomMessagingManager(clientId);
            Singleton = this;
        }
    }

    public class CustomMessagingManager
    {
        readonly ulong self;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

        // The transport: what left for other peers, with its receiver (null: every client).
        public readonly List<(string name, ulong? to, byte[] data)> sent = new();

        internal CustomMessagingManager(ulong self) => this.self = self;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) =>
            sent.Add((name, clientId, writer.ToArray()));

        // The host is a client too, so its message to all reaches its own handlers as well.
        public void SendNamedMessageToAll(string name, FastBufferWriter writer, NetworkDelivery delivery)
        {
            var data = writer.ToArray();
            sent.Add((name, null, data));
            Receive(name, self, data);
        }

        // A message that the transport brings from `sender`.
        public void Receive(string name, ulong sender, byte[] data)
        {
            if (handlers.TryGetValue(name, out var handler)) handler(sender, new FastBufferReader(data));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly List<byte> bytes = new();
        public FastBufferWriter(int size, Allocator allocator) { }
        public void WriteValueSafe<T>(in T value) where T : unmanaged => bytes.AddRange(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(in value)).ToArray());
        public byte[] ToArray() => bytes.ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        readonly byte[] data;
        int position;
        internal FastBufferReader(byte[] data) => this.data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            value = MemoryMarshal.Read<T>(data.AsSpan(position));
            position += Unsafe.SizeOf<T>();
        }
    }
}
