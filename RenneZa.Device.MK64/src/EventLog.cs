/*
 * Immutable record of one timestamped event log entry, with text fields and an error flag.
 */
namespace RenneZa.Device.MK64;

public record EventLog(
	DateTime Timestamp,
	string LogType,
	string DoorStatus,
	string SpeedDialInfo,
	string PositionInfo,
	bool IsError
);
