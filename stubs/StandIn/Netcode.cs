// Stand-in for Unity.Netcode and Unity.Collections: named messages queued between the games.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; internal set; }

        public bool IsServer { get; internal set; }
        public readonly List<ulong> ConnectedClientsIds = new();
        public CustomMessagingManager CustomMessagingManager { get; } = new();
    }

    public class CustomMessagingManager
    {
        internal readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();
        /// <summary>Bytes waiting for the launcher to carry to their client's game.</summary>
        internal static readonly List<(ulong to, string name, byte[] data)> Outgoing = new();

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        /// <summary>
        /// The delivery mode is ignored and nothing is sent: the bytes wait in Outgoing. Netcode
        /// would pass them to its transport using that mode.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) =>
            Outgoing.Add((clientId, name, writer.ToArray()));
    }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly byte[] _buffer;
        private int _length;

        /// <summary>
        /// The allocator is ignored and a managed array holds the bytes, so Dispose has nothing to
        /// free. Netcode's writer uses native memory that Dispose releases.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator) => _buffer = new byte[size];

        /// <summary>Past the capacity it throws, as Netcode does.</summary>
        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (_length + size > _buffer.Length)
                throw new OverflowException("Writing past the end of the buffer");
            MemoryMarshal.Write(_buffer.AsSpan(_length), in value);
            _length += size;
        }

        internal byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _data;
        private int _position;
        internal FastBufferReader(byte[] data) => _data = data;

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            if (_position + size > _data.Length)
                throw new OverflowException("Reading past the end of the buffer");
            value = MemoryMarshal.Read<T>(_data.AsSpan(_position));
            _position += size;
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned = true;

        public void Despawn()
        {
            IsSpawned = false;
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>Set by the game on the local player's own object only.</summary>
        internal bool isLocalOwner;
        public bool IsOwner => isLocalOwner;
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
    }
}
