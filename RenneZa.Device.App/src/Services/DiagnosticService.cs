/*
 * Builds diagnostic progress sessions over a list of device models. Each public method first
 * clears the result fields it will refill, then turns every device into one or more ProgressTask
 * entries and passes the list to CreateProgressSession. The tasks call the device communication
 * service and write results back onto the models, moving relay and card updates onto the Avalonia
 * UI thread. A relay read skips any relay whose status is already filled, so clearing must come
 * before reading, and a failure stored by an activation test is kept over the read that follows
 * it.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenneZa.Core.App.Models;
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Models;
using RenneZa.Device.Common;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class DiagnosticService : BaseService, IDiagnosticService
{
	#region Private Members
	/// <summary>
	/// The one gateway for all device calls here: relay tests and reads, card number and facility
	/// code, and the mic and speaker test.
	/// </summary>
	private IGenericDeviceCommunicationService _deviceCommunicationService;
	#endregion

	#region Public Methods
	public DiagnosticService(IGenericDeviceCommunicationService deviceCommunicationService)
	{
		_deviceCommunicationService = deviceCommunicationService;
	}

	/// <summary>
	/// Clears every MicSpeakerResult, then makes one test task for each device.
	/// </summary>
	public ProgressBarModel TestMicsAndSpeakers(List<DiagnosticDeviceModel> diagnosticDeviceModels)
	{
		ClearDiagnosticSpeakerResult(diagnosticDeviceModels);
		var progressTasks = diagnosticDeviceModels.Select(x => new ProgressTask(() => TestMicSpeaker(x), x.DeviceModel.DisplayName + " mic and speaker test"));
		return CreateProgressSession(progressTasks.ToList());
	}

	/// <summary>
	/// For each device, lists an activation task followed by a read of both relays.
	/// </summary>
	public ProgressBarModel TestRelayActivations(List<DiagnosticDeviceModel> diagnosticDeviceModels, MK64Relay relay)
	{
		ClearDiagnosticRelayResult(diagnosticDeviceModels, relay);
		IEnumerable<ProgressTask> progressTasks = diagnosticDeviceModels
			.SelectMany(RelayActivationTasks);

		return CreateProgressSession(progressTasks.ToList());

		IEnumerable<ProgressTask> RelayActivationTasks(DiagnosticDeviceModel diagnosticDeviceModel)
		{
			yield return new ProgressTask(() => TestRelayActivation(diagnosticDeviceModel),
				"Testing relay activation " + diagnosticDeviceModel.DeviceModel.DisplayName);
			// This always reads BothRelays, whatever relay was requested. The read skips any relay
			// whose status is not empty, so a failure text written by the activation test is not
			// overwritten.
			yield return ReadingRelayTask(diagnosticDeviceModel, MK64Relay.BothRelays);
		}

		async Task TestRelayActivation(DiagnosticDeviceModel diagnosticDeviceModel)
		{
			// Flag test: this block runs only when relay carries the FirstRelay bit, and devices
			// without a first relay model are skipped.
			if ((relay & MK64Relay.FirstRelay) == MK64Relay.FirstRelay
				&& diagnosticDeviceModel.RelayModel1 is not null)
			{
				var testResponse = await _deviceCommunicationService.TestRelay((ISupportedDevice)diagnosticDeviceModel.DeviceModel.Device, true).ConfigureAwait(false);
				// Only a response other than Activated is written. On success the status stays
				// empty, so the read that follows fills it with the live state.
				if (testResponse is not RelayTestResponse.Activated)
				{
					await Dispatcher.UIThread.InvokeAsync(() =>
					{
						diagnosticDeviceModel.RelayModel1.LastReadRelayStatus = testResponse.ToString();
					});
				}
			}

			if ((relay & MK64Relay.SecondRelay) == MK64Relay.SecondRelay
					 && diagnosticDeviceModel.RelayModel2 is not null)
			{
				var testResponse = await _deviceCommunicationService.TestRelay((ISupportedDevice)diagnosticDeviceModel.DeviceModel.Device, false).ConfigureAwait(false);
				if (testResponse is not RelayTestResponse.Activated)
				{
					await Dispatcher.UIThread.InvokeAsync(() =>
					{
						diagnosticDeviceModel.RelayModel2.LastReadRelayStatus = testResponse.ToString();
					});
				}
			}
		}
	}

	/// <summary>
	/// Clears only the requested relays first, because ReadRelayStatus leaves any status that is
	/// not empty untouched.
	/// </summary>
	public ProgressBarModel ReadRelayStatuses(List<DiagnosticDeviceModel> diagnosticDeviceModels, MK64Relay relay)
	{
		ClearDiagnosticRelayResult(diagnosticDeviceModels, relay);
		var progressTasks = diagnosticDeviceModels.Select(x => ReadingRelayTask(x, relay));
		return CreateProgressSession(progressTasks.ToList());
	}

	public ProgressBarModel ReadLastCardInformation(List<DiagnosticDeviceModel> diagnosticDeviceModels)
	{
		ClearDiagnosticCardInformation(diagnosticDeviceModels);
		// ToList runs the lazy iterator here, after the clear, so the Not Supported text it sets
		// during enumeration is not wiped.
		var progressTasks = diagnosticDeviceModels.SelectMany(ReadCardInformationTasks);
		return CreateProgressSession(progressTasks.ToList());
	}
	#endregion

	#region Private Methods
	/// <summary>
	/// A device without a card reader gets Not Supported written directly and adds no tasks. A
	/// device with a reader gets two tasks, card number then facility code.
	/// </summary>
	private IEnumerable<ProgressTask> ReadCardInformationTasks(DiagnosticDeviceModel diagnosticDeviceModel)
	{
		if (!diagnosticDeviceModel.DeviceModel.IsCardReaderSupported)
		{
			diagnosticDeviceModel.CardReaderCardNumber = "Not Supported";
			diagnosticDeviceModel.CardReaderFacilityCode = "Not Supported";
			yield break;
		}

		yield return new ProgressTask(() => ReadCardNumber(diagnosticDeviceModel), "Reading Card Number");
		yield return new ProgressTask(() => ReadFacilityCode(diagnosticDeviceModel), "Reading Facility Code");
	}

	private async Task ReadCardNumber(DiagnosticDeviceModel diagnosticDeviceModel)
	{
		var cardNumber = await _deviceCommunicationService.GetCardNumber(diagnosticDeviceModel.DeviceModel);
		// Writes directly when already on the UI thread; otherwise posts the assignment to the UI
		// thread and waits for it.
		if (Dispatcher.UIThread.CheckAccess())
		{
			diagnosticDeviceModel.CardReaderCardNumber = cardNumber.ToString();
		}
		else
		{
			await Dispatcher.UIThread.InvokeAsync(() => diagnosticDeviceModel.CardReaderCardNumber = cardNumber.ToString());
		}
	}

	private async Task ReadFacilityCode(DiagnosticDeviceModel diagnosticDeviceModel)
	{
		var facilityCode = await _deviceCommunicationService.GetFacilityCode(diagnosticDeviceModel.DeviceModel);
		if (Dispatcher.UIThread.CheckAccess())
		{
			diagnosticDeviceModel.CardReaderFacilityCode = facilityCode.ToString();
		}
		else
		{
			await Dispatcher.UIThread.InvokeAsync(() => diagnosticDeviceModel.CardReaderFacilityCode = facilityCode.ToString());
		}
	}

	private void ClearDiagnosticCardInformation(List<DiagnosticDeviceModel> diagnosticDeviceModels)
	{
		diagnosticDeviceModels.ForEach(x =>
		{
			x.CardReaderCardNumber = string.Empty;
			x.CardReaderFacilityCode = string.Empty;
		});
	}

	/// <summary>
	/// Wraps ReadRelayStatus in a ProgressTask labelled with the device's display name.
	/// </summary>
	private ProgressTask ReadingRelayTask(DiagnosticDeviceModel diagnosticDeviceModel, MK64Relay relay)
	{
		return new ProgressTask(() => ReadRelayStatus(diagnosticDeviceModel, relay),
			"Reading relay status " + diagnosticDeviceModel.DeviceModel.DisplayName);
	}

	/// <summary>
	/// Reads the first relay and then the second, each only when its flag is set in relay.
	/// </summary>
	private async Task ReadRelayStatus(DiagnosticDeviceModel diagnosticDeviceModel, MK64Relay relay)
	{
		if ((relay & MK64Relay.FirstRelay) == MK64Relay.FirstRelay)
		{
			await SetRelayStatus(true);
		}

		if ((relay & MK64Relay.SecondRelay) == MK64Relay.SecondRelay)
		{
			await SetRelayStatus(false);
		}

		return;

		async Task SetRelayStatus(bool isFirstRelay)
		{
			var relayModel = isFirstRelay ? diagnosticDeviceModel.RelayModel1 : diagnosticDeviceModel.RelayModel2;
			// Skips a relay the device does not have, and a relay that already shows a status,
			// such as a failure text from the activation test.
			if (relayModel is null || !string.IsNullOrEmpty(relayModel.LastReadRelayStatus))
			{
				return;
			}

			var relayStatus = await _deviceCommunicationService.ReadRelayStatus((ISupportedDevice)diagnosticDeviceModel.DeviceModel.Device, isFirstRelay).ConfigureAwait(false);
			// The model updates and the notification run on the UI thread, because the device read
			// above uses ConfigureAwait(false).
			await Dispatcher.UIThread.InvokeAsync(SetModelProperties);
	
			return;

			void SetModelProperties()
			{

				relayModel.LastReadRelayStatus = relayStatus.ToString();
				// An Alarm relay that reads Relaxed, while the device alarm time is not toggled,
				// gets a tooltip, a highlight and a warning. Any other outcome clears the tooltip
				// and the highlight.
				if (relayModel.RelayMode == "Alarm" && relayModel.LastReadRelayStatus == "Relaxed" && !diagnosticDeviceModel.IsDeviceAlarmTimeToggled)
				{
					// If the relay is already highlighted, return early so repeated reads do not
					// show the warning again.
					if (relayModel.IsRelayHighlighted)
					{
						return;
					}

					relayModel.RelayStatusToolTip = "Please perform a Relay Activation Test to reset the relay when your testing is complete.";
					relayModel.IsRelayHighlighted = true;
					NotificationService.NotifyWarning("Alarm Warning", "Please perform a Relay Activation Test to reset the relay when your testing is complete.", timeout: TimeSpan.FromSeconds(12));
				}
				else
				{
					relayModel.RelayStatusToolTip = string.Empty;
					relayModel.IsRelayHighlighted = false;
				}
			}
		}
	}

	private static void ClearDiagnosticSpeakerResult(List<DiagnosticDeviceModel> diagnosticDeviceModels)
	{
		diagnosticDeviceModels.ForEach(x =>
		{
			x.MicSpeakerResult = string.Empty;
		});
	}

	/// <summary>
	/// Resets to empty only the relays selected by relay that exist on the device, which lets the
	/// next read fill them.
	/// </summary>
	private static void ClearDiagnosticRelayResult(List<DiagnosticDeviceModel> diagnosticDeviceModels, MK64Relay relay)
	{
		diagnosticDeviceModels.ForEach(x =>
		{
			if ((relay & MK64Relay.FirstRelay) == MK64Relay.FirstRelay && x.RelayModel1 is not null)
			{
				x.RelayModel1.LastReadRelayStatus = string.Empty;
			}

			if ((relay & MK64Relay.SecondRelay) == MK64Relay.SecondRelay && x.RelayModel2 is not null)
			{
				x.RelayModel2.LastReadRelayStatus = string.Empty;
			}
		});
	}

	/// <summary>
	/// A missing microphone or an announcement error sets a result text, shows an error and logs
	/// it, without calling the device. Otherwise the result moves from Testing to the service's
	/// result text.
	/// </summary>
	private async Task TestMicSpeaker(DiagnosticDeviceModel diagnosticDeviceModel)
	{
		if (!diagnosticDeviceModel.DeviceModel.IsMicrophoneSupported)
		{
			diagnosticDeviceModel.MicSpeakerResult = "No Microphone";
			NotificationService.NotifyError("Mic and Speaker Error",  $"Cannot run Mic and Speaker Test: {diagnosticDeviceModel.DeviceModel.DisplayName} no microphone on device.");
			Logger.WriteDeviceLog(LogLevel.Error, $"Cannot run Mic and Speaker Test: {diagnosticDeviceModel.DeviceModel.DisplayName} no microphone on device.", diagnosticDeviceModel.DeviceModel.Device);
			// do not run mic and speaker test
		}
		else if (diagnosticDeviceModel.DeviceModel.IsAnnouncementError)
		{
			diagnosticDeviceModel.MicSpeakerResult = "Alarm Active";
			NotificationService.NotifyError("Mic and Speaker Error", $"Cannot run Mic and Speaker Test: {diagnosticDeviceModel.DeviceModel.DisplayName} when alarm is active.");
			Logger.WriteDeviceLog(LogLevel.Error, $"Cannot run Mic and Speaker Test: {diagnosticDeviceModel.DeviceModel.DisplayName} when alarm is active.", diagnosticDeviceModel.DeviceModel.Device);
			// do not run mic and speaker test
		}
		else
		{
			diagnosticDeviceModel.MicSpeakerResult = "Testing";
			var result = await _deviceCommunicationService.TestMicrophoneAndSpeaker((ISupportedDevice)diagnosticDeviceModel.DeviceModel.Device);
			diagnosticDeviceModel.MicSpeakerResult = result.ToString();
		}
	}
	#endregion
}
