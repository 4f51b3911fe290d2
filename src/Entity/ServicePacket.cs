/*
 * Wraps a message type, a protocol version and an array of ServiceInfo records, with binary
 * serialization and deep copying. The header is version, type and record count, and each record
 * follows in ServiceInfo's own layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Think.Service.Registry.Entity;

public class ServicePacket : ICloneable
{
    /// <summary>
    /// Defaults to the client's VERSION constant. Deserializing overwrites it with the value that
    /// was read.
    /// </summary>
    public int Version { get; set; } = RegistryClient.VERSION;
    public ServicePacketType Type { get; set; }
    public ServiceInfo[] Info { get; set; } = new ServiceInfo[0];

    public void BinarySerialize(BinaryWriter writer)
    {
        writer.Write(Version);
        writer.Write((int)Type);
        writer.Write(Info.Length);
        foreach (var item in Info)
        {
            item.BinarySerialize(writer);
        }
    }

    public static ServicePacket BinaryDeserialize(BinaryReader reader)
    {
        var result = new ServicePacket();
        result.Version = reader.ReadInt32();
        result.Type = (ServicePacketType)reader.ReadInt32();
        var count = reader.ReadInt32();
        // A negative count means corrupt input, and it is rejected before any record is read.
        if (count < 0)
            throw new InvalidDataException("Invalid service info count.");
        var items = new List<ServiceInfo>();
        for (int i = 0; i < count; i++)
        {
            items.Add(ServiceInfo.BinaryDeserialize(reader));
        }
        result.Info = items.ToArray();
        return result;
    }

    public object Clone()
    {
        // Each record is cloned, so the copy shares no ServiceInfo objects with the original.
        var infoArray = Info.Select(x => x.Clone()).Where(x => x != null).Cast<ServiceInfo>()?.ToArray();

        return new ServicePacket()
        {
            Version = this.Version,
            Type = this.Type,
            Info = infoArray ?? new ServiceInfo[0],
        };
    }
}
