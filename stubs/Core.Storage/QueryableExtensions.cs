// Stand-in for the company's Core.Storage library: the query filter that leaves out soft-deleted rows.
using Core.Storage.Models;

namespace Core.Storage.Extensions;

public static class QueryableExtensions
{
    public static IQueryable<T> NotDeleted<T>(this IQueryable<T> source) where T : IDeletable =>
        source.Where(x => x.DeletedAt == null);
}
