/*
 * Pairs a fully qualified parameter name with an imported text value.
 */
namespace RenneZa.Device.App.Dto;

public class ImportParameterValueDto
{
	public string? FullyQualifiedName { get; set; }
	public string? Value { get; set; }
}
