// Stand-in for the TelegramBots service's chat source option request: reads the publisher's
// `telegramBots.chatSourceOptions.{chatId}` setting.
using MediatR;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.TelegramBots.Contracts.ChatSourceOption.Get;

public sealed record Query(Guid PublisherId, long ChatId) : IRequest<Result>;

public sealed class Result
{
    public bool DoesExist { get; init; }

    public SourceOption? ChatSourceOption { get; init; }
}

public sealed class SourceOption
{
    public bool IsBlqParameter { get; set; }

    public Dictionary<string, string> SourceOptionsDictionary { get; set; } = new();

    public string OriginalRequestSourceOptions { get; set; } = "";
}

internal sealed class ChatSourceOptionQueryHandler : IRequestHandler<Query, Result>
{
    private readonly IConfigHubClient _configHub;

    public ChatSourceOptionQueryHandler(IConfigHubClient configHub) => _configHub = configHub;

    public async Task<Result> Handle(Query request, CancellationToken cancellationToken)
    {
        var option = await _configHub.GetValue<SourceOption>(
            $"telegramBots.chatSourceOptions.{request.ChatId}", request.PublisherId, required: false);
        return new Result { DoesExist = option != null, ChatSourceOption = option };
    }
}
