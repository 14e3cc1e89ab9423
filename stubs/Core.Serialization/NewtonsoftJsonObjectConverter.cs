// Stand-in for the company library Core.Serialization.Newtonsoft: the JSON converter over Newtonsoft.Json and its registration.
using Newtonsoft.Json;

namespace Core.Serialization.Newtonsoft;

internal sealed class NewtonsoftJsonObjectConverter<T> : IJsonObjectConverter<T>
{
    public string Serialize(T value) => JsonConvert.SerializeObject(value);
}

public static class SerializationServiceCollectionExtensions
{
    public static IServiceCollection AddDefaultSerializerSettingsProvider(this IServiceCollection services) =>
        services.AddSingleton(typeof(IJsonObjectConverter<>), typeof(NewtonsoftJsonObjectConverter<>));
}
