// Stand-in for LabFusion: a network of one process. What a module message sends to the other players
// goes onto a wire list; the host delivers a message as coming from player N, and it reaches the
// registered handler with that sender; players are registered with an id and a RigManager.
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppSLZ.Marrow;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;

namespace LabFusion.Network.Serialization {
    public interface INetSerializer {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref float value);
    }

    public interface INetSerializable {
        void Serialize(INetSerializer serializer);
    }

    /// <summary>Writes values to bytes, or reads them back in the same order.</summary>
    internal class NetSerializer(byte[] bytes) : INetSerializer {
        readonly MemoryStream stream = bytes == null ? new MemoryStream() : new MemoryStream(bytes);
        public bool IsReader => bytes != null;
        public byte[] Bytes => stream.ToArray();

        public void SerializeValue(ref byte value) {
            if (IsReader) value = (byte) stream.ReadByte();
            else stream.WriteByte(value);
        }

        public void SerializeValue(ref float value) {
            if (IsReader) { var b = new byte[4]; stream.ReadExactly(b); value = BitConverter.ToSingle(b); }
            else stream.Write(BitConverter.GetBytes(value));
        }
    }
}

namespace LabFusion.Network {
    public enum RelayType { None, ToServer, ToClients, ToOtherClients, ToTarget }
    public enum NetworkChannel { Reliable, Unreliable }

    public readonly record struct MessageRoute(RelayType Type, NetworkChannel Channel);

    public static class CommonMessageRoutes {
        public static readonly MessageRoute ReliableToOtherClients = new(RelayType.ToOtherClients, NetworkChannel.Reliable);
    }

    public class ReceivedMessage(byte? sender, byte[] bytes) {
        public byte? Sender { get; } = sender;

        public T ReadData<T>() where T : INetSerializable, new() {
            var data = new T();
            data.Serialize(new NetSerializer(bytes));
            return data;
        }
    }

    public static class MessageRelay {
        /// <summary>What this player sent, in order: the handler it is for, its bytes and its route.</summary>
        public static readonly List<(Type Handler, byte[] Bytes, MessageRoute Route)> Wire = new();

        public static void RelayModule<THandler, TData>(TData data, MessageRoute route)
            where THandler : ModuleMessageHandler where TData : INetSerializable {
            var writer = new NetSerializer(null);
            data.Serialize(writer);
            Wire.Add((typeof(THandler), writer.Bytes, route));
        }

        /// <summary>The host's call: a message arrives from player <paramref name="sender"/>.</summary>
        public static void Deliver(Type handler, byte[] bytes, byte sender) =>
            ModuleMessageManager.handlers[handler].Receive(new ReceivedMessage(sender, bytes));
    }
}

namespace LabFusion.SDK.Modules {
    public abstract class ModuleMessageHandler {
        protected virtual void OnHandleMessage(Network.ReceivedMessage received) { }

        internal void Receive(Network.ReceivedMessage received) => OnHandleMessage(received);
    }

    public static class ModuleMessageManager {
        internal static readonly Dictionary<Type, ModuleMessageHandler> handlers = new();

        public static void RegisterHandler<T>() where T : ModuleMessageHandler, new() => handlers[typeof(T)] = new T();
    }
}

namespace LabFusion.Entities {
    public class RigRefs(RigManager rigManager) {
        public RigManager RigManager { get; } = rigManager;
    }

    public class NetworkPlayer(RigRefs rigRefs) {
        public RigRefs RigRefs { get; } = rigRefs;
        public bool HasRig => RigRefs.RigManager != null;
    }

    public static class NetworkPlayerManager {
        static readonly Dictionary<byte, NetworkPlayer> players = new();

        /// <summary>The host's call: player <paramref name="smallId"/> is in the lobby with this rig.</summary>
        public static void Register(byte smallId, RigManager rig) => players[smallId] = new NetworkPlayer(new RigRefs(rig));

        public static bool TryGetPlayer(byte smallId, out NetworkPlayer player) => players.TryGetValue(smallId, out player);
    }
}
