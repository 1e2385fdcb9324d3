/*
 * Raised with a caller-supplied message about a parameter type mismatch.
 */
using System;

namespace RenneZa.Device.App.Exceptions;

public class ParameterTypeMismatchException : Exception
{
	public ParameterTypeMismatchException(string message)
		: base(message)
	{
	}
}
