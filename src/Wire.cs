using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace AnimaEffigy;

/// <summary>
/// The spirit's visual events, stored in a byte on the wire.
/// </summary>
public enum VisualEvent : byte { Summon, Infuse, Segment, Reform, PeakPosition, PeakEnd }

public sealed class EffigyMessage : MessageBase
{
    public NetworkInstanceId Owner;
    public uint Sequence;
    public VisualEvent Kind;
    public Vector3 From, To;
    public float Duration;
    public int Stage;

    public override void Serialize(NetworkWriter writer)
    {
        writer.Write(Owner);
        writer.Write(Sequence);
        writer.Write((byte)Kind);
        writer.Write(From);
        writer.Write(To);
        writer.Write(Duration);
        writer.Write(Stage);
    }

    public override void Deserialize(NetworkReader reader)
    {
        Owner = reader.ReadNetworkId();
        Sequence = reader.ReadUInt32();
        Kind = (VisualEvent)reader.ReadByte();
        From = reader.ReadVector3();
        To = reader.ReadVector3();
        Duration = reader.ReadSingle();
        Stage = reader.ReadInt32();
    }
}

/// <summary>
/// Sends the server's visual events to every client and hands each arriving one to its owner's
/// controller.
/// </summary>
public static class Wire
{
    /// <summary>
    /// The engine reserves the message types below 48.
    /// </summary>
    public const short MessageType = 4917;
    private static NetworkClient client;

    public static void Send(EffigyController controller, VisualEvent kind, Vector3 from, Vector3 to, float duration, int stage)
    {
        if (!NetworkServer.active || !controller || !controller.Body) return;
        NetworkServer.SendToAll(MessageType, new EffigyMessage
        {
            Owner = controller.Body.netId,
            Sequence = controller.NextSequence(),
            Kind = kind,
            From = from,
            To = to,
            Duration = duration,
            Stage = stage,
        });
    }

    public static void OnStartClient(NetworkClient started)
    {
        OnStopClient();
        client = started;
        client.RegisterHandler(MessageType, Handle);
    }

    /// <summary>
    /// A second call finds no client and does nothing.
    /// </summary>
    public static void OnStopClient()
    {
        client?.UnregisterHandler(MessageType);
        client = null;
    }

    private static void Handle(NetworkMessage netMsg)
    {
        var message = netMsg.ReadMessage<EffigyMessage>();
        var owner = ClientScene.FindLocalObject(message.Owner);
        var controller = owner ? Plugin.Ensure(owner.GetComponent<CharacterBody>()) : null;
        if (controller) controller.Receive(message);
    }
}
