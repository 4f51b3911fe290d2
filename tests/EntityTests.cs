/*
 * Tests the entity layer without a network. A ServicePacket written with BinarySerialize must read
 * back field for field, a header with a negative info count must be refused, and
 * GenerateIdFromContent must depend on the fields but not on the Id.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Think.Service.Registry.Entity;
using Think.Service.Registry.Helpers;
using Xunit;

namespace Think.Service.Registry.Tests;

public class EntityTests
{
    /// <summary>
    /// Sets every field, and gives each entry a different role attribute, so the round trip checks
    /// all of them and can tell the two entries apart.
    /// </summary>
    private static ServiceInfo Info(string name, DateTime? expire = null) => new ServiceInfo()
    {
        Level = Level.Test,
        Type = "DB",
        Name = name,
        DisplayName = name.ToUpper(),
        Host = "db.local",
        Port = 5432,
        Expire = expire,
        Attributes = new Dictionary<string, string>() { ["role"] = name, ["zone"] = "a" },
    };

    [Fact]
    public void PacketSurvivesBinaryRoundTrip()
    {
        // One entry has a UTC Expire and the other a null one, so both cases of the nullable date
        // are written and read.
        var packet = new ServicePacket()
        {
            Type = ServicePacketType.ConfirmDiscover,
            Info = new[] { Info("main", new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc)), Info("replica") },
        };
        var stream = new MemoryStream();
        packet.BinarySerialize(new BinaryWriter(stream));
        // Rewinds the stream so that reading starts at the first byte written.
        stream.Position = 0;

        var result = ServicePacket.BinaryDeserialize(new BinaryReader(stream));

        Assert.Equal(packet.Version, result.Version);
        Assert.Equal(packet.Type, result.Type);
        Assert.Equal(2, result.Info.Length);
        for (int i = 0; i < 2; i++)
        {
            var (a, b) = (packet.Info[i], result.Info[i]);
            Assert.Equal((a.Id, a.Level, a.Type, a.Name, a.DisplayName, a.Host, a.Port, a.Expire),
                (b.Id, b.Level, b.Type, b.Name, b.DisplayName, b.Host, b.Port, b.Expire));
            Assert.Equal(a.Attributes, b.Attributes);
        }
        // Reading must consume exactly the bytes that were written, with nothing left over.
        Assert.Equal(stream.Length, stream.Position);
    }

    [Fact]
    public void NegativeInfoCountIsRefused()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // Writes the three Int32 values that this test expects at the head of a packet: version 1,
        // the type, then an info count of -1.
        writer.Write(1);
        writer.Write((int)ServicePacketType.Register);
        writer.Write(-1);
        stream.Position = 0;

        Assert.Throws<InvalidDataException>(() => ServicePacket.BinaryDeserialize(new BinaryReader(stream)));
    }

    [Fact]
    public void IdFromContentIgnoresIdAndFollowsFields()
    {
        var expire = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        var a = Info("main", expire);
        var b = Info("main", expire);
        var id = a.GenerateIdFromContent();

        // Two instances built with the same content still get different Ids.
        Assert.NotEqual(a.Id, b.Id);
        Assert.Equal(id, b.GenerateIdFromContent());
        // Moving Expire by a single tick must change the content id, so the date enters it at full
        // precision.
        b.Expire = expire.AddTicks(1);
        Assert.NotEqual(id, b.GenerateIdFromContent());
        b.Expire = expire;
        b.Port = 5433;
        Assert.NotEqual(id, b.GenerateIdFromContent());
    }
}
