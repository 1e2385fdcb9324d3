/*
 * Carries one read-write flag, ShouldNotify, for update notification state.
 */
namespace RenneZa.Device.App.Models;

public interface IUpdateSession
{
    bool ShouldNotify { get; set; }
}
