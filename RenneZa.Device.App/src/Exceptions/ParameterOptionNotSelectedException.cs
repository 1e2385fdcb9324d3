/*
 * Raised with a caller-supplied message when no parameter option is selected.
 */
using System;

namespace RenneZa.Device.App.Exceptions;

public class ParameterOptionNotSelectedException : Exception
{
	public ParameterOptionNotSelectedException(string message)
		: base(message)
	{
	}
}
