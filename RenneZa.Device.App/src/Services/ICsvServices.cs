/*
 * Marker interfaces tie the generic CSV service to entry codes, event log entries and two phone
 * number shapes, so each resolves on its own.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Dto;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public interface IEntryCodeCsvService : IBaseCsvService<EntryCode>;

public interface IEventLogCsvService : IBaseCsvService<EventLogEntryDto>;

public interface IPhoneNumberCsvService : IBaseCsvService<PhoneEntryDto>;

public interface IPhoneNumberWithoutDialCodeCsvService : IBaseCsvService<PhoneEntryWithoutDialCodeDto>;
