/*
 * Pairs a fully qualified parameter name with its value as text.
 */
namespace RenneZa.Device.App.Dto;

public class DeviceParameterValueChangedDto
{
	public string? FullyQualifiedName { get; set; }
	public string? Value { get; set; }
}
