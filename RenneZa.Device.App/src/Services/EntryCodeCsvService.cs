/*
 * Supplies the folder and title names that BaseCsvService uses for EntryCode CSV data.
 */
using RenneZa.Core.App.Services;
using RenneZa.Device.MK64;

namespace RenneZa.Device.App.Services;

public class EntryCodeCsvService : BaseCsvService<EntryCode>, IEntryCodeCsvService
{
	protected override string DirectoryName => "Entry Codes";

	protected override string TitleName => "Entry Codes";

}
