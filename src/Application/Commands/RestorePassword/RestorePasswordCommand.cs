using PublisherBackend.TokenRetriever.Contracts.ResetPassword;
using MediatR;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;

/// <summary>
/// Wraps a reset command for its phone fields, with the new password and the publisher given
/// separately.
/// </summary>
public sealed record RestorePasswordCommand(Command Command, string Password, Guid PublisherId) : IRequest;
