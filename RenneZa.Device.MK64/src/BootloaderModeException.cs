using System;

namespace RenneZa.Device.MK64
{
    /// <summary>
    /// An exception to represent your BT module is in the wrong mode. For bootloader update mode, call <seealso cref="BleService.BootloaderUpdateModeAsync"/> first.
    /// </summary>
    /// <param name="msg">The exception message for the type of function being called, and the type of mode your BT module is currently in.</param>
    public class BootloaderModeException(string msg) : Exception(msg)
    {
        
    }
}
