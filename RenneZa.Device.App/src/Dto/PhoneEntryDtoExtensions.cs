/*
 * Tells whether a phone entry holds no data: every text field must be null or empty.
 */
namespace RenneZa.Device.App.Dto;

public static class PhoneEntryDtoExtensions
{
	public static bool IsEmpty(this PhoneEntryDto dto)
	{
		return string.IsNullOrEmpty(dto.PrimaryPhoneNumber) && string.IsNullOrEmpty(dto.RolloverPhoneNumber) && string.IsNullOrEmpty(dto.TenantName) && string.IsNullOrEmpty(dto.DialCode);
	}

	/// <summary>
	/// Same test without a dial code, since this type has none; Index is ignored.
	/// </summary>
	public static bool IsEmpty(this PhoneEntryWithoutDialCodeDto dto)
	{
		return string.IsNullOrEmpty(dto.PrimaryPhoneNumber) && string.IsNullOrEmpty(dto.RolloverPhoneNumber) && string.IsNullOrEmpty(dto.TenantName);
	}
}
