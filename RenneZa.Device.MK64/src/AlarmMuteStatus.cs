/*
 * Alarm mute states of a device, each with display text in its Description attribute;
 * GetAlarmStatus reads one and SetAlarmStatus writes one.
 */
namespace RenneZa.Device.MK64;

public enum AlarmMuteStatus
{
    [System.ComponentModel.Description("Not Muted")]
    Unmute,
    [System.ComponentModel.Description("Next Muted")]
    TemporaryMute,
    [System.ComponentModel.Description("Permanent Mute")]
    PermanentMute,
    [System.ComponentModel.Description("SIP Registration or Network Failure")]
    NetworkFailure
}
