/*
 * Entry-code access types and relay actions, where combined members are sums of single ones:
 * CardAndKey is 64+128=192, and Toggle is Latch+Unlatch, 4+2=6.
 */
using System.ComponentModel;

namespace RenneZa.Device.MK64;

public enum EntryCodeEntryType
{
    None = 0,
    [Description("Card Only")]CardOnly = 64,
    [Description("Key Only")]KeyOnly = 128,
    [Description("Card + Keyless")]CardAndKey = 192,
}

public enum EntryCodeRelayFunction
{
    None = 0,
    Momentary = 1,
    Latch = 4,
    [Description("Un-Latch")]Unlatch = 2,
    Toggle = Latch + Unlatch
}
