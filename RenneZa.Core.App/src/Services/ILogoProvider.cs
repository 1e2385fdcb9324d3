/*
 * Supplies the path of an icon file through IcoPath.
 */
namespace RenneZa.Core.App.Services;

public interface ILogoProvider
{
    string IcoPath { get; }
}
