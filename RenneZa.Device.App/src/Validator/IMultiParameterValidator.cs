namespace RenneZa.Device.App.Validator;

/// <summary>
/// Checks rules that span several parameters at once, so one parameter alone cannot be judged
/// valid.
/// </summary>
public interface IMultiParameterValidator
{
    /// <summary>
    /// This is used to get a list of all tracked names that are "Listeners"
    /// Meaning that when this validator reports no error, this tracked name should get enabled, otherwise it should be disabled
    /// </summary>
    List<string> GetListeners();
    
    /// <summary>
    /// Checks if a parameter name is registered in this validator
    /// </summary>
    bool IsRegistered(string name);

    /// <summary>
    /// This returns null if there are no errors detected, otherwise returns an error
    /// A callback is passed in that requests a parameter from the device based on a name
    /// </summary>
    Task<MultiParameterError?> GetError(string name, Func<string, Task<(bool exists, string value)>> parameterRequester);

    /// <summary>
    /// Lists the other parameters that share a rule with the named one, so they can be checked
    /// again when it changes.
    /// </summary>
    List<string> GetLinkedParameters(string name);
}
