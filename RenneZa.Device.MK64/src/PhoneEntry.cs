/*
 * Immutable record pairing a primary phone number with a roll-over number.
 */
namespace RenneZa.Device.MK64;

public record PhoneEntry(string PrimaryPhoneNumber, string RollOverPhoneNumber);
