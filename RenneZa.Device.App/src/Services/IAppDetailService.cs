namespace RenneZa.Device.App.Services;

public interface IAppDetailService
{
    string GetAppVersion();
    string GetAppName();
    string GetApplicationTitle();
    int CopyRightStartYear();
    int CopyRightEndYear();
}
