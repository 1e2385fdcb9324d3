/*
 * Supplies the folder and title names that the base CSV service uses for phone entries.
 */
using RenneZa.Device.App.Dto;

namespace RenneZa.Device.App.Services;

public class PhoneNumberCsvService: Core.App.Services.BaseCsvService<PhoneEntryDto>, IPhoneNumberCsvService
{
    protected override string DirectoryName => "Phone Numbers";

    protected override string TitleName => "Phone Numbers";
}
