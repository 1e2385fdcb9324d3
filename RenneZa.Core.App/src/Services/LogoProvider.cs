/*
 * Supplies the Avalonia asset URI of the application icon.
 */
namespace RenneZa.Core.App.Services;

public class LogoProvider : ILogoProvider
{
    public string IcoPath => "avares://RenneZa.Core.App/Assets/v-logo.ico";
}
