/*
 * Runs a screen that pairs a wireless remote with a device. BeginPairing checks the remote's
 * status, asks the service to start pairing for PairingTimeoutSeconds, then polls the status while
 * counting RemainingSeconds down. StopPairing cancels the shared token source, which ends the poll
 * loop without the follow-up refresh, and tells the service to stop. Any result flagged
 * RequiresReboot leads to a Yes/No dialog that can reboot the device and close the view. When
 * polling ends by itself, a RefreshPairingMessage is sent a second later, and Receive turns the
 * resulting PairedDeviceRefreshMessage into closing the view or a notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using RenneZa.Core.App.Helpers;
using RenneZa.Core.App.ViewModels;
using RenneZa.Device.App.Messages;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.Common;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using MsBox.Avalonia;
using Avalonia.Controls;


namespace RenneZa.Device.App.ViewModels
{
   public partial class PairingViewModel : ViewModelBase, IRecipient<PairedDeviceRefreshMessage>
   {
      #region properties
      [ObservableProperty] private DeviceModel? _device;
      [ObservableProperty] private bool _isPairing;
      [ObservableProperty] private int _remainingSeconds;
      /// <summary>
      /// Passed to StartPairing and also used as the starting value of the on-screen countdown.
      /// </summary>
      [ObservableProperty] private ushort _pairingTimeoutSeconds = 10;
      [ObservableProperty] private string _pairingStatus = "Ready to pair";
      [ObservableProperty] private bool _closeOnPairingComplete = true;
      #endregion

      #region fields
      private readonly IWirelessRemoteService _wirelessRemoteService;
      private readonly IGenericDeviceCommunicationService _deviceCommunicationService;
      /// <summary>
      /// Created by BeginPairing for one pairing run and cleared by StopPairing; its token is what
      /// ends the poll loop.
      /// </summary>
      private CancellationTokenSource? _pairingCancellationTokenSource;
      private Action? _onPairingComplete;
      #endregion

      public PairingViewModel(IWirelessRemoteService wirelessRemoteService, IGenericDeviceCommunicationService deviceCommunicationService)
      {
         _wirelessRemoteService = wirelessRemoteService;
         _deviceCommunicationService = deviceCommunicationService;
      }

      #region commands
      public System.Windows.Input.ICommand StopPairingCommand => CreateCommand(StopPairing);
      private async Task StopPairing()
      {
         if (Device?.Device is not ISupportedDevice supportedDevice)
            return;

         if (_pairingCancellationTokenSource is not null)
         {
            // The field is cleared before cancelling, so a second StopPairing call made while this
            // one is awaiting skips the cancel and dispose.
            CancellationTokenSource source = _pairingCancellationTokenSource;
            try
            {
               _pairingCancellationTokenSource = null;
               // Cancelling makes the poll loop's pending delay throw, and its finally block then
               // sees the cancellation and sends no refresh message.
               await source.CancelAsync();
               source.Dispose();
            }
            catch (Exception ex)
            {
               Logger.Error("Failed to dispose cancellation token - " + ex.Message);
            }
         }

         // The service is told to stop even when no local pairing run was active, for example when
         // BeginPairing found the remote not idle.
         WirelessRemoteResult<bool> result = await _wirelessRemoteService.StopPairing(supportedDevice);
         if (result.RequiresReboot && Device is not null)
         {
            await HandleRebootPrompt(Device);
            return;
         }

         IsPairing = false;
         PairingStatus = "Pairing stopped";
         RemainingSeconds = 0;
      }

      public System.Windows.Input.ICommand BeginPairingCommand => CreateCommand(BeginPairing, acquireLock: false);
      private async Task BeginPairing()
      {
         if (Device?.Device is not ISupportedDevice supportedDevice || Device is null)
            return;

         WirelessRemoteResult<string> currentPairStatus = await _wirelessRemoteService.GetPairingStatus(supportedDevice);
         if (currentPairStatus.RequiresReboot)
         {
            await HandleRebootPrompt(Device);
            return;
         }

         // Pairing only starts when the status text begins with "Done", the same text the poll
         // loop treats as finished; any other status, a failure or no data stops pairing instead.
         if (!currentPairStatus.Success || currentPairStatus.Data is null || !currentPairStatus.Data.StartsWith("Done"))
         {
            await StopPairing();
            return;
         }

         IsPairing = true;
         RemainingSeconds = PairingTimeoutSeconds;
         PairingStatus = $"Pairing... ({RemainingSeconds}s remaining)";

         _pairingCancellationTokenSource = new();
         // The token is taken before StartPairing is awaited, so a StopPairing that runs meanwhile
         // still cancels the loop that follows.
         CancellationToken token = _pairingCancellationTokenSource.Token;

         WirelessRemoteResult<bool> result = await _wirelessRemoteService.StartPairing(supportedDevice, PairingTimeoutSeconds);
         if (result.RequiresReboot)
         {
            // Pairing did not start, so the source is let go and the screen no longer counts down.
            _pairingCancellationTokenSource?.Dispose();
            _pairingCancellationTokenSource = null;
            IsPairing = false;
            RemainingSeconds = 0;
            PairingStatus = "Failed to start pairing";
            await HandleRebootPrompt(Device);
            return;
         }

         // StopPairing sets "Pairing stopped", so the failure text is written after it to be the
         // one that stays on screen.
         if (!result.Success || !result.Data)
         {
            await StopPairing();
            PairingStatus = "Failed to start pairing";
            return;
         }

         await PollPairingStatusAsync(supportedDevice, token);
      }

      private async Task PollPairingStatusAsync(ISupportedDevice device, CancellationToken cancellationToken)
      {
         DateTime lastSecondUpdate = DateTime.Now;

         try
         {
            // The loop ends on cancellation, when the countdown reaches zero, or when the status
            // reports "Done".
            while (!cancellationToken.IsCancellationRequested && RemainingSeconds > 0)
            {
               // Each pass waits at least 1.2 s, so the one-second check below is met on every
               // pass. With the default of 10, the countdown drops by one per poll and lasts about
               // twelve seconds.
               await Task.Delay(1200, cancellationToken);

               if (cancellationToken.IsCancellationRequested)
                  break;

               var currentPairStatus = await _wirelessRemoteService.GetPairingStatus(device);
               if (currentPairStatus.RequiresReboot && Device is not null)
               {
                  // The return still runs the finally block, which clears IsPairing and may send
                  // the refresh message.
                  await HandleRebootPrompt(Device);
                  return;
               }

               if ((DateTime.Now - lastSecondUpdate).TotalSeconds >= 1)
               {
                  RemainingSeconds--;
                  lastSecondUpdate = DateTime.Now;
               }

               if (currentPairStatus.Success && currentPairStatus.Data is not null && currentPairStatus.Data.StartsWith("Done"))
               {
                  PairingStatus = "Connected or timed out";
                  return;
               }
               else if (currentPairStatus.Success && currentPairStatus.Data is not null)
               {
                  // Closing brackets and newlines are removed from the status text. For example,
                  // "Pairing]\n" with 7 seconds left shows as "Pairing (7s remaining)".
                  PairingStatus = $"{currentPairStatus.Data.Replace("]", "").Replace("\n", "")} ({RemainingSeconds}s remaining)";
               }
            }
         }
         catch (TaskCanceledException) { } // ignore cancellations
         catch (ObjectDisposedException) { }
         catch (Exception ex)
         {
            NotifyError("Pairing Error", $"Error during pairing: {ex.Message}");
            IsPairing = false;
            PairingStatus = "Pairing failed";
         }
         finally
         {
            IsPairing = false;
            if (!cancellationToken.IsCancellationRequested)
            {
               // The refresh is sent only when the loop ended without being stopped, and the
               // second check drops it if StopPairing runs during this pause.
               await Task.Delay(1000);
               if (!cancellationToken.IsCancellationRequested)
                  StrongReferenceMessenger.Default.Send(new RefreshPairingMessage());
            }
         }
      }

      private async Task HandleRebootPrompt(DeviceModel device)
      {
         MessageBoxStandardParams rebootDeviceStandardParams = new()
         {
            ContentTitle = "Wireless Communication Problem",
            ContentMessage = $"""
               A checksum error occurred during communication with the wireless remote.

               This can typically be solved by rebooting the device. If the issue persists after rebooting, 
               you may need to remove the battery from the PBR-3 remote and reinsert it to fix the issue.

               Would you like to reboot the device now?

               Yes - Reboot the device
               No - Don't do anything
               """,
            WindowIcon = VikingLogo,
            ButtonDefinitions = ButtonEnum.YesNo,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
         };

         ButtonResult rebootDeviceAnswer = await MessageBoxManager.GetMessageBoxStandard(rebootDeviceStandardParams).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());
         // Choosing No leaves the view open and its pairing state as it is.
         if (rebootDeviceAnswer != ButtonResult.Yes)
            return;

         await _deviceCommunicationService.RebootDevice(device, true);
         // The view is closed only after a reboot has been requested.
         Close?.Invoke();
      }
      #endregion

      public override async Task UnloadAsync()
      {
         // Stops an active pairing run so the remote is not left pairing after the view goes away.
         if (IsPairing)
         {
            if (Device?.Device is ISupportedDevice)
               await StopPairing();
         }

         await base.UnloadAsync();
      }

      public void Receive(PairedDeviceRefreshMessage refreshMessage)
      {
         (List<PairedRemoteModel> pairings, List<PairedRemoteModel> unpairings) details = refreshMessage.Value;
         string title;
         string message;

         // New pairings take priority: when both lists hold entries, only the first paired
         // remote's address is reported.
         if (details.pairings.Count is not 0)
         {
            title = "Remote Paired";
            message = $"Successfully paired remote: {details.pairings.First().MacAddress}";
         }
         else if (details.unpairings.Count is not 0)
         {
            title = "Paired Remote Removed";
            message = $"Remote removed: {details.unpairings.First().MacAddress}";
         }
         else
         {
            title = "Remote Not Paired";
            message = "No new remote was paired.";
         }

         // With CloseOnPairingComplete set, the view closes only when a remote was paired, and
         // otherwise nothing is shown. Without it, a pairing shows a success notice and anything
         // else shows a warning.
         if (CloseOnPairingComplete)
         {
            if (details.pairings.Count is not 0)
               Close?.Invoke();
         }
         else if (details.pairings.Count is not 0)
            NotifySuccess(title, message);
         else
            NotifyWarning(title, message);
      }
   }
}
