/*
 * Two-valued diagnostic outcome; Pass is 0, so it is the default.
 */
namespace RenneZa.Device.Common
{
    public enum DiagnosticResult
    {
        Pass,
        Fail
    }
}
