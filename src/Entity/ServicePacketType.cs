/*
 * Message kinds, sent as an int. Each request from 1 to 4 has its confirmation at its value plus
 * four.
 */
namespace Think.Service.Registry.Entity;

public enum ServicePacketType
{
    Unknown = 0,
    Register = 1,
    Ping = 2,
    Deregister = 3,
    Discover = 4,
    ConfirmRegister = 5,
    ConfirmPing = 6,
    ConfirmDeregister = 7,
    ConfirmDiscover = 8,
}
