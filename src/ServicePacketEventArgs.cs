/*
 * Event data that carries one ServicePacket, set only through the constructor.
 */
using System;

namespace Think.Service.Registry;

public class ServicePacketEventArgs : EventArgs
{
    public ServicePacketEventArgs(Entity.ServicePacket packet)
    {
        Packet = packet;
    }

    public Entity.ServicePacket Packet { get; private set; }
}
