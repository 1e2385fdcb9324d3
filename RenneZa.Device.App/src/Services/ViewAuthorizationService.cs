/*
 * The build flags are fixed: release is true, and IsTest mirrors IsDebug, which is false.
 */
namespace RenneZa.Device.App.Services;

public class ViewAuthorizationService : IViewAuthorizationService
{
    public bool IsRelease => true;

    public bool IsDebug => false;

    public bool IsTest => IsDebug;
}
