/*
 * Describes one registered service, and can turn it into a binary stream, read it back, or
 * deep-copy it. BinarySerialize and BinaryDeserialize must keep the same field order: Id, Level as
 * an int, Type, Name, DisplayName, Host and Port. After those come an expiry flag with optional
 * ticks, then the attribute count and the key/value pairs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Think.Service.Registry.Entity;

public class ServiceInfo : ICloneable
{
    /// <summary>
    /// ID
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    /// <summary>
    /// 服务级别
    /// </summary>
    public Level Level { get; set; }

    /// <summary>
    /// 类型
    /// </summary>
    public string Type { get; set; } = "UNKNOWN";

    /// <summary>
    /// 服务名称
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 显示名称
    /// </summary>
    public string? DisplayName { get; set; }

    /// <summary>
    /// 服务域名或IP
    /// </summary>
    public string? Host { get; set; }

    /// <summary>
    /// 服务端口
    /// </summary>
    public ushort Port { get; set; }

    /// <summary>
    /// 过期
    /// </summary>
    public DateTime? Expire { get; set; } = null;

    /// <summary>
    /// 附加属性
    /// </summary>
    public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();

    public void BinarySerialize(BinaryWriter writer)
    {
        writer.Write(Id);
        writer.Write((int)Level);
        writer.Write(Type);
        // Null strings are written as empty strings, so after a round trip these fields come back
        // empty rather than null.
        writer.Write(Name ?? string.Empty);
        writer.Write(DisplayName ?? string.Empty);
        writer.Write(Host ?? string.Empty);
        writer.Write(Port);
        // A bool flag comes before the ticks so that the reader can tell a missing expiry from a
        // present one.
        writer.Write(Expire.HasValue);
        if (Expire.HasValue)
        {
            writer.Write(Expire.Value.Ticks);
        }
        writer.Write(Attributes.Count);
        foreach (var a in Attributes)
        {
            writer.Write(a.Key);
            writer.Write(a.Value);
        }
    }

    public static ServiceInfo BinaryDeserialize(BinaryReader reader)
    {
        var result = new ServiceInfo();
        result.Id = reader.ReadString();
        result.Level = (Level)reader.ReadInt32();
        result.Type = reader.ReadString();
        result.Name = reader.ReadString();
        result.DisplayName = reader.ReadString();
        result.Host = reader.ReadString();
        result.Port = reader.ReadUInt16();
        if (reader.ReadBoolean())
        {
            // Only the ticks are stored, so the DateTimeKind is lost and comes back as
            // Unspecified.
            result.Expire = new DateTime(reader.ReadInt64());
        }
        var count = reader.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            // Add throws on a duplicate key. Arguments are evaluated left to right, so the key is
            // read before the value.
            result.Attributes.Add(reader.ReadString(), reader.ReadString());
        }
        return result;
    }

    public object Clone()
    {
        return new ServiceInfo()
        {
            Id = this.Id,
            Level = this.Level,
            Type = this.Type,
            Name = this.Name,
            DisplayName = this.DisplayName,
            Host = this.Host,
            Port = this.Port,
            Expire = this.Expire,
            Attributes = this.Attributes.ToDictionary(k => k.Key, v => v.Value),
        };
    }
}
