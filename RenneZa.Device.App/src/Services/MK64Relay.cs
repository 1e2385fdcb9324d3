/*
 * Relay bit flags, where BothRelays is FirstRelay | SecondRelay, so 0x01 | 0x02 = 0x03.
 */
namespace RenneZa.Device.App.Services;

[Flags]
public enum MK64Relay
{
    FirstRelay = 0x01,

    SecondRelay = 0x02,

    BothRelays = 0x03
}
