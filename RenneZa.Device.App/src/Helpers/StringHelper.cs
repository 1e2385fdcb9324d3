/*
 * Formats values as text for display: a single value is shown bare and anything else is wrapped in
 * brackets.
 */
using System.Collections.Generic;
using System.Linq;
using RenneZa.Device.Common;

namespace RenneZa.Device.App.Helpers;

public static class StringHelper
{
	public static string StringifyArray(List<object> values)
	{
		if (values.Count != 1)
		{
			// Zero or several values, e.g. an empty list gives "[]".
			return "[" + string.Join(",", values.Select(Stringify)) + "]";
		}

		return Stringify(values.First());
	}

	public static string Stringify(object o)
	{
		if (o is object[] arr)
		{
			return string.Join(",", arr);
		}

		// Text that NumberHelper reads as hex or binary prints as 0x with at least two uppercase
		// hex digits, e.g. a result of 10 gives "0x0A".
		var hexInteger = NumberHelper.ConvertHexOrBinaryToInteger(o?.ToString());

		if (hexInteger != null)
		{
			return $"0x{hexInteger.Value:X2}";
		}

		return o?.ToString();
	}
}
