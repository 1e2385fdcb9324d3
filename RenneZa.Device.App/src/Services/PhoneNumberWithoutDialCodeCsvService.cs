/*
 * Uses the same names as the dial-code variant, so both phone entry types share one folder and
 * title.
 */
using RenneZa.Device.App.Dto;

namespace RenneZa.Device.App.Services;

public class PhoneNumberWithoutDialCodeCsvService: Core.App.Services.BaseCsvService<PhoneEntryWithoutDialCodeDto>, IPhoneNumberWithoutDialCodeCsvService
{
    protected override string DirectoryName => "Phone Numbers";

    protected override string TitleName => "Phone Numbers";
}
