// Stand-in for the company library Core.Serialization: the converter that turns an object into JSON text.
namespace Core.Serialization;

public interface IJsonObjectConverter<T>
{
    string Serialize(T value);
}
