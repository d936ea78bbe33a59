// Stand-in for Unity Netcode for GameObjects: one process stands for the lobby, the host and each
// client being a NetworkManager in it. A named message goes straight to the handler that the
// receiving peer registered, with exactly the bytes written, while that peer's code runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Temp, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Reliable, ReliableSequenced }

    public class NetworkManager
    {
        public const ulong ServerClientId = 0;

        // The manager of the peer whose code is running; the host's outside RunAs.
        public static NetworkManager Singleton { get; private set; }

        private Dictionary<ulong, NetworkManager> _lobby;

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => _lobby.Keys.ToList();

        public void StartHost()
        {
            Start(ServerClientId, new Dictionary<ulong, NetworkManager>());
            IsServer = true;
            Singleton = this;
        }

        // Joins the host's lobby under the next client id.
        public void StartClient(NetworkManager host)
        {
            Start(host._lobby.Keys.Max() + 1, host._lobby);
        }

        private void Start(ulong id, Dictionary<ulong, NetworkManager> lobby)
        {
            _lobby = lobby;
            LocalClientId = id;
            lobby[id] = this;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        // Runs a peer's code: meanwhile Singleton is this manager.
        public void RunAs(Action code)
        {
            NetworkManager previous = Singleton;
            Singleton = this;
            try { code(); }
            finally { Singleton = previous; }
        }

        internal NetworkManager Peer(ulong clientId) => _lobby.TryGetValue(clientId, out NetworkManager m) ? m : null;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _owner;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager owner) { _owner = owner; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { _handlers[name] = callback; }

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            NetworkManager peer = _owner.Peer(clientId);
            if (peer == null || !peer.CustomMessagingManager._handlers.TryGetValue(messageName, out HandleNamedMessageDelegate handler)) return;
            byte[] bytes = messageStream.ToArray();
            // The receiver's handler runs inside this call and finishes before SendNamedMessage
            // returns; in Netcode the message goes through the transport and is handled on a later
            // network tick.
            peer.RunAs(() => handler(_owner.LocalClientId, new FastBufferReader(bytes)));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _stream;
        private readonly BinaryWriter _writer;
        private readonly int _maxSize;

        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(size);
            _writer = new BinaryWriter(_stream, Encoding.UTF8);
            _maxSize = Math.Max(size, maxSize);
        }

        public void WriteValueSafe(in byte value) { _writer.Write(value); Check(); }
        public void WriteValueSafe(in bool value) { _writer.Write(value); Check(); }
        public void WriteValueSafe(in int value) { _writer.Write(value); Check(); }
        public void WriteValueSafe(in float value) { _writer.Write(value); Check(); }
        /// <summary>
        /// oneByteChars is ignored here and the string is written with BinaryWriter's length prefix
        /// in UTF-8, not in Netcode's layout of a uint length followed by one- or two-byte
        /// characters.
        /// </summary>
        public void WriteValueSafe(string s, bool oneByteChars = false) { _writer.Write(s); Check(); }

        private void Check()
        {
            if (_stream.Length > _maxSize) throw new OverflowException("Writing past the end of the buffer (max " + _maxSize + " bytes)");
        }

        public byte[] ToArray() => _stream.ToArray();

        public void Dispose() { _writer.Dispose(); }
    }

    // Reads throw EndOfStreamException past the end of the payload.
    public class FastBufferReader
    {
        private readonly BinaryReader _reader;

        internal FastBufferReader(byte[] data) { _reader = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }

        /// <summary>
        /// Netcode's ReadValueSafe throws OverflowException past the end instead.
        /// </summary>
        public void ReadValueSafe(out byte value) { value = _reader.ReadByte(); }
        public void ReadValueSafe(out bool value) { value = _reader.ReadBoolean(); }
        public void ReadValueSafe(out int value) { value = _reader.ReadInt32(); }
        public void ReadValueSafe(out float value) { value = _reader.ReadSingle(); }
        public void ReadValueSafe(out string s, bool oneByteChars = false) { s = _reader.ReadString(); }
    }
}
