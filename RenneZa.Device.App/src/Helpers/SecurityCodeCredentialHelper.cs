/*
 * Both methods decide whether a security-code change may proceed, returning true to continue. An
 * unlicensed session, or a request that affects no device, returns true at once. Otherwise each
 * affected MK64 device gets PendingSecurityCode set, then the key credential service prompts to
 * save credentials using the current encryption setting. If that prompt returns false, a Yes/No
 * dialog over the active window decides, and the pending code is always set before the prompt
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using RenneZa.Core.App.Helpers;
using RenneZa.Device.App.Models;
using RenneZa.Device.App.Services;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Helpers;

public static class SecurityCodeCredentialHelper
{
	/// <summary>
	/// Parameter name that marks a security-code change among the confirmed values.
	/// </summary>
	private const string SecurityCodeFqn = "Device.Codes.Security.Code";

	public static async Task<bool> PromptToSaveSecurityCodeCredentialsAsync(
		List<ParameterConfirmationModel> confirmationModels,
		IKeyCredentialService keyCredentialService,
		ILicenseSession licenseSession)
	{
		if (!licenseSession.IsLicensed)
		{
			return true;
		}

		var securityCodeConfirmations = confirmationModels
			.Where(x => x.ValueChangedModels.Any(v => v.FullyQualifiedName == SecurityCodeFqn))
			.ToList();
		if (securityCodeConfirmations.Count == 0)
		{
			return true;
		}

		// Flattens to the individual security-code changes; one confirmation may hold several.
		var securityCodeModels = securityCodeConfirmations
			.SelectMany(x => x.ValueChangedModels.Where(v => v.FullyQualifiedName == SecurityCodeFqn))
			.ToList();

		foreach (var changedModel in securityCodeModels)
		{
			// Non-MK64 devices and null new values get no pending code, but their device models
			// still go to the prompt below.
			if (changedModel.DeviceModel.Device is MK64Device mk64Device && changedModel.NewValue is not null)
			{
				mk64Device.PendingSecurityCode = changedModel.NewValue;
			}
		}

		// Distinct uses DeviceModel's equality, so a device changed more than once is passed once.
		var devices = securityCodeModels
			.Select(x => x.DeviceModel)
			.Distinct()
			.ToList();

		var isEncryptionEnabled = await keyCredentialService.IsCredentialEncryptionEnabledAsync();
		// A true prompt result ends here with true; otherwise the user must confirm below.
		if (await keyCredentialService.PromptForSaveCredentials(devices, isEncryptionEnabled))
		{
			return true;
		}

		// The icon stream is disposed when the method returns, after the dialog has closed.
		using var icon = AssetLoader.Open(new Uri("avares://RenneZa.Core.App/Assets/v-logo.ico"));
		var messageBoxStandardParams = new MessageBoxStandardParams
		{
			ContentTitle = "Security Code Not Saved",
			ContentMessage = "The new security code will not be saved to the credential manager.\n\nDo you want to continue anyways?",
			WindowIcon = new WindowIcon(icon),
			ButtonDefinitions = ButtonEnum.YesNo,
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		};
		var result = await MessageBoxManager.GetMessageBoxStandard(messageBoxStandardParams).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());

		// Any result other than Yes cancels the change.
		return result == ButtonResult.Yes;
	}

	public static async Task<bool> PromptToSaveCredentialsForFactoryResetAsync(
		List<DeviceModel> devices,
		IKeyCredentialService keyCredentialService,
		ILicenseSession licenseSession)
	{
		if (!licenseSession.IsLicensed)
		{
			return true;
		}

		// Only MK64 devices whose current code differs from this literal are affected; if none
		// are, no prompt appears.
		var devicesWithCustomSecurityCode = devices
			.Where(x => x.Device is MK64Device mk64Device && mk64Device.SecurityCode != "845464")
			.ToList();
		if (devicesWithCustomSecurityCode.Count == 0)
		{
			return true;
		}

		foreach (var device in devicesWithCustomSecurityCode)
		{
			if (device.Device is MK64Device mk64Device)
			{
				// Stages the same literal compared above as the pending code before prompting.
				mk64Device.PendingSecurityCode = "845464";
			}
		}

		var isEncryptionEnabled = await keyCredentialService.IsCredentialEncryptionEnabledAsync();
		if (await keyCredentialService.PromptForSaveCredentials(devicesWithCustomSecurityCode, isEncryptionEnabled))
		{
			return true;
		}

		using var icon = AssetLoader.Open(new Uri("avares://RenneZa.Core.App/Assets/v-logo.ico"));
		var messageBoxStandardParams = new MessageBoxStandardParams
		{
			ContentTitle = "Security Code Not Saved",
			ContentMessage = "The security code will be reset to default but will not be saved to the credential manager.\n\nDo you want to continue anyways?",
			WindowIcon = new WindowIcon(icon),
			ButtonDefinitions = ButtonEnum.YesNo,
			WindowStartupLocation = WindowStartupLocation.CenterOwner
		};
		var result = await MessageBoxManager.GetMessageBoxStandard(messageBoxStandardParams).ShowWindowDialogAsync(WindowHelper.GetActiveWindow());

		return result == ButtonResult.Yes;
	}
}
