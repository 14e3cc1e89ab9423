// Stand-in for the company library Core.Extensions: emptiness checks on sequences, null counting as empty.
namespace Core.Extensions;

public static class EnumerableExtensions
{
    public static bool NotEmpty<T>(this IEnumerable<T>? source) => source != null && source.Any();

    public static bool Empty<T>(this IEnumerable<T>? source) => !source.NotEmpty();
}
