/*
 * Registered is 0, so a default RegistrationStatus reads as Registered, not NotRegistered.
 */
namespace RenneZa.Device.Common
{
    public enum RegistrationStatus
    {
        Registered,
        NotRegistered
    }
}
