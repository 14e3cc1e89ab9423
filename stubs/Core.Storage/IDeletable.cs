// Stand-in for the company's Core.Storage library: the soft-delete contract of stored rows.
namespace Core.Storage.Models;

public interface IDeletable
{
    DateTime? DeletedAt { get; set; }
}
