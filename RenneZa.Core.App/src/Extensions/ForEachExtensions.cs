// The namespace the list view models import this from (BaseListViewModel.cs); RenneZa.Device.App adds to it.
namespace RenneZa.Device.App.Extensions;

public static class ForEachExtensions
{
    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
        foreach (var item in source)
        {
            action(item);
        }
    }
}
