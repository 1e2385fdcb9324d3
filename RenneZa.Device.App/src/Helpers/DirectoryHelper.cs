namespace RenneZa.Device.App.Helpers;

public static class DirectoryHelper
{
    /// <summary>
    /// The program's app-data folder; logs go to its Logs folder.
    /// </summary>
    public static string VikingAppDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenneZa", "DeviceApp");
}
