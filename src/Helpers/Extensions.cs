/*
 * Derives a Guid from a service's content by MD5-hashing its JSON form with the Id cleared. It
 * falls back to a random Guid on any failure.
 */
using System;
using System.Text.Json;
using Think.Service.Registry.Entity;

namespace Think.Service.Registry.Helpers;

public static class Extensions
{
    public static Guid GenerateIdFromContent(this ServiceInfo info)
    {
        try
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                ServiceInfo? clone = info.Clone() as ServiceInfo;
                if (clone == null || md5 == null)
                    return Guid.NewGuid();
                // Blanking the Id on the clone keeps the old Id out of the hash.
                clone.Id = string.Empty;
                string json = JsonSerializer.Serialize(clone, JsonHelpers.GetSerializerOptions());
                // The 16-byte MD5 digest exactly fills a Guid.
                return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(json)));
            }
        }
        catch { }
        return Guid.NewGuid();
    }
}
