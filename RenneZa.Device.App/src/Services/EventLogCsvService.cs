/*
 * Supplies the folder and title names the shared CSV base uses for event log entries.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;

namespace RenneZa.Device.App.Services
{
    public class EventLogCsvService : BaseCsvService<EventLogEntryDto>, IEventLogCsvService
    {
        protected override string DirectoryName => "Event Logs";
        protected override string TitleName => "Event Logs";
    }
}
