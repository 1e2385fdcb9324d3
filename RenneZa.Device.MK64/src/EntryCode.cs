using RenneZa.Device.Common;

namespace RenneZa.Device.MK64
{
    /// <summary>
    /// One access code entry with its relays, credentials, weekday flags and start and end times.
    /// Being a record, two instances with equal fields compare equal.
    /// </summary>
    public record EntryCode(
                EntryCodeRelayFunction RelayFunction,
                bool IsRelay1Enabled,
                bool IsRelay2Enabled,
                bool IsOneTime,
                EntryCodeEntryType EntryType,
                string KeylessCode,
                string CardNumber,
                string FacilityCode,
                bool SundayEnabled,
                bool MondayEnabled,
                bool TuesdayEnabled,
                bool WednesdayEnabled,
                bool ThursdayEnabled,
                bool FridayEnabled,
                bool SaturdayEnabled,
                TimeSpan StartTimeMinutes, 
                TimeSpan EndTimeMinutes,
                string TenantName
           );

    /// <summary>
    /// Helper functions for the parsing <see cref="EntryCode"/>.
    /// </summary>
    public static class EntryCodeExtensions
    {

        /// <summary>
        /// Determines whether this instance of <see cref="EntryCode"/> is empty.
        /// </summary>
        /// <param name="entryCode">The instance to check.</param>
        /// <returns>
        ///   <c>true</c> if this instance is coded with an empty constructor; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsEmpty(this EntryCode entryCode)
        {
            // Only relays, codes and tenant name decide emptiness. IsOneTime, EntryType, weekdays
            // and times are ignored, and a card or facility code of "0" counts as empty.
            return entryCode.RelayFunction == EntryCodeRelayFunction.None &&
                   !entryCode.IsRelay1Enabled &&
                   !entryCode.IsRelay2Enabled &&
                   string.IsNullOrEmpty(entryCode.KeylessCode) &&
                   (string.IsNullOrEmpty(entryCode.CardNumber) || entryCode.CardNumber == "0") &&
                   (string.IsNullOrEmpty(entryCode.FacilityCode) || entryCode.FacilityCode == "0") &&
                   string.IsNullOrEmpty(entryCode.TenantName);
        }
    }
}
