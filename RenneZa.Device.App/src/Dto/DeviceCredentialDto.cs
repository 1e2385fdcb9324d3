/*
 * Holds a salt plus encrypted security code, user ID and password.
 */
namespace RenneZa.Device.App.Dto;

public class DeviceCredentialDto
{
	public string? Salt { get; set; }
	public string? EncryptedSecurityCode { get; set; }
	public string? EncryptedUserId { get; set; }
	public string? EncryptedPassword { get; set; }
}
