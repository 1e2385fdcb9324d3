/*
 * Serializable snapshot of a device for offline work, built from a DeviceModel or left empty by
 * the parameterless constructor for deserialization. It carries identity and product details,
 * pending changes, parameter values, phone entries and entry codes, while ProjectModel is kept out
 * of JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using RenneZa.Device.App.Models;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Dto;

public class OfflineDeviceDto
{
	public OfflineDeviceDto(DeviceModel deviceModel)
	{
		// A model without an Id gets a fresh Guid, so every snapshot built here has an identifier.
		Id = deviceModel.Id ?? Guid.NewGuid();
		MacAddress = deviceModel.MacAddress;
		Name = deviceModel.DisplayName;
		LastConnectedIPAddress = deviceModel.IpAddress;
		Description = deviceModel.Description;
		ProductCode = deviceModel.ProductCode;
		FirmwareName = deviceModel.FirmwareName;
	}

	public OfflineDeviceDto()
	{
	}

	public Guid Id { get; set; }
	public string MacAddress { get; set; }
	public string Name { get; set; }
	public string LastConnectedIPAddress { get; set; }
	public string Description { get; set; }
	public string FirmwareName { get; set; }
	public byte? ProductCode { get; set; }
	[JsonIgnore]
	public ProjectModel? ProjectModel { get; set; }
	/// <summary>
	/// Neither constructor sets these lists; they stay null until assigned or deserialized.
	/// </summary>
	public List<DeviceParameterValueChangedDto> OfflineDeviceChanges { get; set; } 
	public List<DeviceParameterValueChangedDto> OfflineDeviceValues { get; set; }
	public List<PhoneEntryDto> PhoneEntries { get; set; }
	public List<EntryCode> EntryCodes { get; set; }
}
