/*
 * Maps string keys to per-entry encrypted credential records.
 */
using System.Collections.Generic;

namespace RenneZa.Device.App.Dto;

public class DeviceCredentialsDto
{
	public Dictionary<string, DeviceCredentialDto> Credentials { get; set; }
}
