/*
 * Phone entry with an index but no dial code.
 */
namespace RenneZa.Device.App.Dto;

public class PhoneEntryWithoutDialCodeDto
{
	public string Index { get; set; }
	public string TenantName { get; set; }
	public string PrimaryPhoneNumber { get; set; }
	public string RolloverPhoneNumber { get; set; }
}
