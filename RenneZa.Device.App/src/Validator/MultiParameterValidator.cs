/*
 * Checks rules that span several device parameters at once. The constructor registers each rule
 * under every parameter it reads, so one parameter name maps to all the rules that touch it.
 * GetError runs the rules for a single changed parameter in registration order. It pulls values
 * through a requester supplied by the caller, which reports whether a parameter exists and gives
 * its value, and the first non-empty message wins. Each rule returns an empty string when it
 * passes or when a parameter it needs is absent.
 */
namespace RenneZa.Device.App.Validator;

public class MultiParameterValidator : IMultiParameterValidator
{
    /// <summary>
    /// Keyed by parameter name; one listener object is shared by the lists of every name it was
    /// registered under, so an Access Code change runs both the call-mode rule and the ambiguity
    /// rule.
    /// </summary>
    Dictionary<string, List<MultiParameterErrorListener>> ParameterListeners { get; } = [];

    public MultiParameterValidator()
    {
        RegisterListeners();
    }

    /// <summary>
    /// Both relay pairs reuse one rule through lambdas that bind that pair's names; the second pair
    /// differs only by the .2 suffix.
    /// </summary>
    private void RegisterListeners()
    {
        AddListeners(
        [
            "Device.Codes.Access.Code",
            "Device.Settings.Inbound.Call.Mode"
        ], CallModeAndAccessCodeError);

        AddListeners(
        [
            "Device.Codes.Access.Code",
            "Device.Codes.Security.Code"
        ], AccessAndSecurityAmbiguityError);

        AddListeners(
        [
            "Device.Settings.Relay.Mode",
            "Device.Settings.Ext.Relay.Number"
        ], (parameterRequester) => RelayModeAndRelayNumberError(parameterRequester, "Device.Settings.Relay.Mode", "Device.Settings.Ext.Relay.Number"));

        AddListeners(
        [
            "Device.Settings.Relay.Mode.2",
            "Device.Settings.Ext.Relay.Number.2"
        ], (parameterRequester) => RelayModeAndRelayNumberError(parameterRequester, "Device.Settings.Relay.Mode.2", "Device.Settings.Ext.Relay.Number.2"));
    }

    /// <summary>
    /// Alarm mode passes with Internal or an empty relay number: Alarm with "2" fails, Alarm with
    /// "" passes, and any other mode passes whatever the number.
    /// </summary>
    private async Task<string> RelayModeAndRelayNumberError(
        Func<string, Task<(bool exists, string value)>> parameterRequester,
        string relayModeFqn,
        string relayNumberFqn)
    {
        var relayModeResult = await parameterRequester(relayModeFqn);
        if (!relayModeResult.exists) return string.Empty;
        var relayNumberResult = await parameterRequester(relayNumberFqn);
        if (!relayNumberResult.exists) return string.Empty;

        // Relay Number must be Internal for Alarm relay mode
        if (relayModeResult.value == "Alarm" &&
            !string.IsNullOrEmpty(relayNumberResult.value) &&
            relayNumberResult.value != "Internal")
        {
            return "Relay Number must be Internal for Alarm Relay Mode";
        }

        return string.Empty;
    }

    /// <summary>
    /// Compares the raw strings, so two empty codes also count as matching and return the message.
    /// </summary>
    private static async Task<string> AccessAndSecurityAmbiguityError(
        Func<string, Task<(bool exists, string value)>> parameterRequester)
    {
        const string accessCodeFqn = "Device.Codes.Access.Code";

        var accessCodeResult = await parameterRequester(accessCodeFqn);
        if (!accessCodeResult.exists) return string.Empty;

        var securityCodeResult = await parameterRequester("Device.Codes.Security.Code");
        if (!securityCodeResult.exists) return string.Empty;

        return accessCodeResult.value == securityCodeResult.value
            ? "Access Code and Security Code must not match"
            : string.Empty;
    }

    private static async Task<string> CallModeAndAccessCodeError(
        Func<string, Task<(bool exists, string value)>> parameterRequester)
    {
        const string accessCodeFqn = "Device.Codes.Access.Code";

        var accessCodeResult = await parameterRequester(accessCodeFqn);
        if (!accessCodeResult.exists) return string.Empty;

        var inboundCallModeResult = await parameterRequester("Device.Settings.Inbound.Call.Mode");
        if (!inboundCallModeResult.exists) return string.Empty;

        // A null mode skips the rule before the EndsWith and Contains calls below, which would
        // otherwise throw on it.
        if (inboundCallModeResult.value == null)
            return string.Empty;

        // Secure mode requires an Access Code; on E16IP (ProductCode=3) Ring mode requires it cleared
        if (inboundCallModeResult.value.EndsWith("Secure"))
        {
            if (string.IsNullOrEmpty(accessCodeResult.value))
            {
                return "Access Code must be set for Secure Mode";
            }
        }
        else if (inboundCallModeResult.value.Contains("Ring"))
        {
            // Reached only when the mode does not end with Secure, so Secure takes precedence if
            // both words appear; product code and firmware name must both exist and match exactly
            // or the rule passes.
            var productCodeResult = await parameterRequester("ProductCode");
            var firmwareNameResult = await parameterRequester("FirmwareName");
            if (!productCodeResult.exists || productCodeResult.value != "3")
                return string.Empty;
            if (!firmwareNameResult.exists || firmwareNameResult.value != "E16IP")
                return string.Empty;

            if (!string.IsNullOrEmpty(accessCodeResult.value))
            {
                return "Access Code must be cleared for Ring mode";
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// A single MultiParameterErrorListener is built and added to each id's list; TryGetValue
    /// leaves value null for a new id, so ??= creates the list before it is stored, and an id
    /// repeated within one call gets the listener twice.
    /// </summary>
    private void AddListeners(List<string> listenerIds, Func<Func<string, Task<(bool exists, string value)>>, Task<string>> errorResult)
    {
        var errorListener = new MultiParameterErrorListener(listenerIds, errorResult);
        foreach (var listenerId in listenerIds)
        {
            if (!ParameterListeners.TryGetValue(listenerId, out var value))
            {
                value ??= [];
                ParameterListeners.Add(listenerId, value);
            }
            value.Add(errorListener);
        }
    }

    public List<string> GetListeners() => [.. ParameterListeners.Keys];
    public bool IsRegistered(string name) => ParameterListeners.ContainsKey(name);

    /// <summary>
    /// Returns null for an unregistered name or when every rule passes; it stops at the first
    /// failing rule, so later rules for that name are not run, and Parameters is a new list copied
    /// from the listener's.
    /// </summary>
    public async Task<MultiParameterError?> GetError(string name, Func<string, Task<(bool exists, string value)>> parameterRequester)
    {
        if (!ParameterListeners.TryGetValue(name, out var errorListeners))
            return null;

        foreach (var errorListener in errorListeners)
        {
            var result = await errorListener.ParameterValidator(parameterRequester);
            if (!string.IsNullOrEmpty(result))
            {
                return new MultiParameterError
                {
                    Message = result,
                    Parameters = [.. errorListener.Parameters]
                };
            }
        }

        return null;
    }

    /// <summary>
    /// An unregistered name yields an empty list; a parameter shared with the name by several rules
    /// appears once per rule, e.g. Access Code gives Inbound Call Mode and Security Code.
    /// </summary>
    public List<string> GetLinkedParameters(string name)
    {
        ParameterListeners.TryGetValue(name, out var errorListeners);

        return [.. errorListeners?.SelectMany(x => x.Parameters).Where(x => x != name) ?? [] ];
    }
}

/// <summary>
/// Pairs a rule with the parameters it reads; the same list feeds the Parameters that GetError
/// reports and the results of GetLinkedParameters.
/// </summary>
public class MultiParameterErrorListener(List<string> parameters, Func<Func<string, Task<(bool exists, string value)>>, Task<string>> parameterValidator)
{
    public List<string> Parameters { get; set; } = parameters;
    public Func<Func<string, Task<(bool exists, string value)>>, Task<string>> ParameterValidator { get; } = parameterValidator;
}

public class MultiParameterError
{
    public string Message { get; set; }
    public List<string> Parameters { get; set; }
}
