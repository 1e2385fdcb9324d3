/*
 * One event log row: timestamp and type text, optional door, speed-dial and position details,
 * error flag.
 */
using Avalonia.Data;

namespace RenneZa.Device.App.Dto;

public class EventLogEntryDto
{
	public string Timestamp { get; set; } = "";
	public string LogType { get; set; } = "";
	public string? DoorStatus { get; set; }
	public string? SpeedDialInfo { get; set; }
	public string? PositionInfo { get; set; }
	public bool IsError { get; set; }
}
