using System.Collections.ObjectModel;

namespace RenneZa.Device.App.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// A null sequence reads as an empty one.
    /// </summary>
    public static IEnumerable<T> GetOrEmpty<T>(this IEnumerable<T>? source) => source ?? [];

    public static ObservableCollection<T> ToObservableCollection<T>(this IEnumerable<T> source) => new(source);
}
