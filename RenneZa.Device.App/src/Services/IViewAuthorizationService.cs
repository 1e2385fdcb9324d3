/*
 * Exposes three mode flags: release, debug and test.
 */
namespace RenneZa.Device.App.Services;

public interface IViewAuthorizationService
{
    bool IsRelease { get; }
    bool IsDebug { get; }
    bool IsTest { get; }
}
