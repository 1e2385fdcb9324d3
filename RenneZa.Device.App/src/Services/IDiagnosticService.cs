/*
 * Runs diagnostics over DiagnosticDeviceModel lists, each returning a ProgressBarModel: mic and
 * speaker tests, activation tests or status reads for a chosen MK64Relay, and reading the last
 * card information.
 */
using System.Collections.Generic;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;

namespace RenneZa.Device.App.Services;

public interface IDiagnosticService: IBaseService
{
    ProgressBarModel TestMicsAndSpeakers(List<DiagnosticDeviceModel> diagnosticDeviceModels);
    ProgressBarModel TestRelayActivations(List<DiagnosticDeviceModel> diagnosticDeviceModels,
        MK64Relay relay);
    ProgressBarModel ReadRelayStatuses(List<DiagnosticDeviceModel> diagnosticDeviceModels,
        MK64Relay relay);
    ProgressBarModel ReadLastCardInformation(List<DiagnosticDeviceModel> diagnosticDeviceModels);
}
