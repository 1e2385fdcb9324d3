/*
 * Reports DirectoryHelper.VikingAppDirectory as the application directory.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.App.Helpers;

namespace RenneZa.Device.App.Services;

public class DefaultDirectory : IDefaultDirectory
{
    public string AppDirectory => DirectoryHelper.VikingAppDirectory;
}
