namespace RenneZa.Device.Common.Exceptions;

/// <summary>
/// Exception thrown when an ASD parameter command fails after exhausting all retry attempts
/// </summary>
public class ASDCommandFailureException : Exception
{
    /// <summary>
    /// The name of the parameter that failed
    /// </summary>
    public string? ParameterName { get; private set; }

    /// <summary>
    /// Creates a new ASDCommandFailureException
    /// </summary>
    public ASDCommandFailureException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Creates a new ASDCommandFailureException with an inner exception
    /// </summary>
    public ASDCommandFailureException(string message, Exception inner)
        : base(message, inner)
    {
    }

    /// <summary>
    /// Creates a new ASDCommandFailureException with a parameter name
    /// </summary>
    public ASDCommandFailureException(string message, string paramName)
        : base(message)
    {
        // ParameterName is set only by the two overloads that take paramName. The message-only and
        // inner-exception constructors leave it null, so readers must handle null.
        ParameterName = paramName;
    }

    /// <summary>
    /// Creates a new ASDCommandFailureException with a parameter name and inner exception
    /// </summary>
    public ASDCommandFailureException(string message, string paramName, Exception inner)
        : base(message, inner)
    {
        ParameterName = paramName;
    }
}
