/*
 * Builds the application icon's resource URI from the company name. One specific name maps to an
 * icon in the core assembly; any other name maps to "<CompanyName>.ico" in the desktop assembly's
 * Assets folder.
 */
using RenneZa.Core.App.Services;

namespace RenneZa.Device.App.Services;

public class ManagerLogoProvider:ILogoProvider
{
   private readonly ICompanyService _companyService;

   public ManagerLogoProvider(ICompanyService companyService)
   {
      _companyService = companyService;
   }
   public string IcoPath
   {
      get
      {
         if (_companyService.CompanyName is "Viking")
         {
            return "avares://RenneZa.Core.App/Assets/v-logo.ico";
         }
         return "avares://RenneZa.Device.App.Desktop/Assets/" + _companyService.CompanyName + ".ico";
      }
   }
}
