/*
 * Tenant name, primary and rollover phone numbers, and dial code.
 */
namespace RenneZa.Device.App.Dto;

public class PhoneEntryDto
{
	public string TenantName { get; set; }
	public string PrimaryPhoneNumber { get; set; }
	public string RolloverPhoneNumber { get; set; }
	public string DialCode { get; set; }
}
