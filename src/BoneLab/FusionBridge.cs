/*
 * Carries flips between players over LabFusion. SendStart and SendEnd wrap a FlipData and relay it
 * reliably to the other clients. On each receiving side FlipMessage reads the data back and calls
 * RemoteFlips.Start or End with the sender's rig, then logs a line. Init has to run before any
 * message is handled, since it registers the handler and stores the RemoteFlips and log callback
 * that the handler uses.
 */
using System;
using Il2CppSLZ.Marrow;
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using UnityEngine;

namespace BackFlip;

/// <summary>
/// The only class that touches LabFusion's types, so that nothing loads them without Fusion.
/// Sends this player's flip start and end to the other players, and hands the flips they send
/// to RemoteFlips, with the sender's rig.
/// </summary>
internal static class FusionBridge
{
    static RemoteFlips _remote;
    static Action<string> _log;

    public static void Init(RemoteFlips remote, Action<string> log)
    {
        _remote = remote;
        _log = log;
        ModuleMessageManager.RegisterHandler<FlipMessage>();
    }

    public static void SendStart(Vector3 axis, float duration, FlipPivot pivot) =>
        Send(new FlipData { Start = true, Axis = axis, Seconds = duration, Pivot = pivot });

    /// <summary>
    /// An end carries only Seconds, here the recover time, and Start stays false, so Serialize
    /// writes no pivot or axis for it.
    /// </summary>
    public static void SendEnd(float recover) => Send(new FlipData { Seconds = recover });

    static void Send(FlipData data) =>
        MessageRelay.RelayModule<FlipMessage, FlipData>(data, CommonMessageRoutes.ReliableToOtherClients);

    /// <summary>A flip's start (axis, duration, pivot) or end (recover time).</summary>
    class FlipData : INetSerializable
    {
        public bool Start;
        public Vector3 Axis;
        public float Seconds;
        public FlipPivot Pivot;

        public void Serialize(INetSerializer s)
        {
            // The same method both writes and reads. Fields pass by ref through locals and are
            // copied back at the end, so on reading they take the received values. Wire order is
            // the start byte, then Seconds, then for a start only the pivot byte and axis x, y, z.
            byte start = (byte)(Start ? 1 : 0), pivot = (byte)Pivot;
            s.SerializeValue(ref start);
            s.SerializeValue(ref Seconds);
            if (start == 1)
            {
                s.SerializeValue(ref pivot);
                s.SerializeValue(ref Axis.x);
                s.SerializeValue(ref Axis.y);
                s.SerializeValue(ref Axis.z);
            }
            Start = start == 1;
            Pivot = (FlipPivot)pivot;
        }
    }

    class FlipMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Messages without a byte sender are dropped, as are those from a player unknown here
            // or without a rig on the next line.
            if (received.Sender is not byte sender) return;
            if (!NetworkPlayerManager.TryGetPlayer(sender, out NetworkPlayer player) || !player.HasRig) return;
            RigManager rig = player.RigRefs.RigManager;
            FlipData data = received.ReadData<FlipData>();
            if (data.Start)
            {
                _remote.Start(rig, data.Axis, data.Seconds, data.Pivot);
                _log("Player " + sender + " flips around " + data.Pivot + " in " + data.Seconds.ToString("F2") + "s");
            }
            else
            {
                _remote.End(rig, data.Seconds);
                _log("Player " + sender + " landed, recovering in " + data.Seconds.ToString("F2") + "s");
            }
        }
    }
}
