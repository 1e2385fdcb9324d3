/*
 * Holds one flag, ShouldNotify, which starts true and can be changed.
 */
namespace RenneZa.Device.App.Models;

public class UpdateSession : IUpdateSession
{
    public bool ShouldNotify { get; set; } = true;
}
