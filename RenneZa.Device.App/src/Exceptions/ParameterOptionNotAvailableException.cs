/*
 * Raised with a caller-supplied message about an unavailable parameter option.
 */
using System;

namespace RenneZa.Device.App.Exceptions;

public class ParameterOptionNotAvailableException : Exception
{
	public ParameterOptionNotAvailableException(string message)
		: base(message)
	{
	}
}
