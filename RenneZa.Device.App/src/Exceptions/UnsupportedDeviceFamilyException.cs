/*
 * Raised with a fixed message for a device family the code can't handle.
 */
using System;

namespace RenneZa.Device.App.Exceptions;

public class UnsupportedDeviceFamilyException : Exception
{
	public UnsupportedDeviceFamilyException()
		: base("Unsupported Device Family")
	{
	}
}
