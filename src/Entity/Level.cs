/*
 * Service level, written as an int when a ServiceInfo is serialized.
 */
namespace Think.Service.Registry.Entity;

public enum Level
{
    Production = 0,
    Test = 1,
    Development = 2,
}
