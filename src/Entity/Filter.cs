/*
 * Holds the criteria a service can be matched on: type, name, host, an optional port and extra
 * attributes.
 */
using System.Collections.Generic;

namespace Think.Service.Registry.Entity;

public class Filter
{
    public string Type { get; set; }

    public string Name { get; set; }

    public string Host { get; set; }

    /// <summary>
    /// Nullable, unlike ServiceInfo.Port, so the port can be left unset.
    /// </summary>
    public ushort? Port { get; set; }

    /// <summary>
    /// 附加属性
    /// </summary>
    public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
}
