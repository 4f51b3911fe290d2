/*
 * Event data that pairs a service Id with its ServiceInfo. Both values are set only by the
 * constructor.
 */
using System;

namespace Think.Service.Registry.Entity;

public class ServiceInfoEventArgs : EventArgs
{
    public ServiceInfoEventArgs(string id, ServiceInfo info)
    {
        Id = id;
        Info = info;
    }

    public string Id { get; private set; }
    public ServiceInfo Info { get; private set; }
}
