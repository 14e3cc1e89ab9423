namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.EnsureJalvevoCampaigns;

/// <summary>
/// Команда для лениво (при первом получении пользователя) создания локаций и связи всех трёх кампаний у пользователя
/// </summary>
public sealed record Command(Guid PublisherId, string CustomerId, string JalvevoAlgorithm, string[] UserCheckMechanics) : IRequest;
