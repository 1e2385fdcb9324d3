/*
 * Manually entered device: identifier, IP address, last seen MAC and name, last connection time,
 * ordering sequence.
 */
using System;

namespace RenneZa.Device.App.Dto;

public class ManualDeviceEntryDto
{
	public Guid Id { get; set; }
	public string IPAddress { get; set; }
	public string LastMacAddress { get; set; }
	public string LastDisplayName { get; set; }
	public DateTime? LastConnectedDate { get; set; }
	public int Sequence { get; set; }
}
