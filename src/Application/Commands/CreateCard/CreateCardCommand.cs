/*
 * Carries what is needed to add one card to a customer of a publisher, with an option to skip
 * pushing it to the platform.
 */
using System;
using MediatR;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateCard;

public sealed record CreateCardCommand(
    string CustomerId,
    CustomerCardType Type,
    string Number,
    bool SkipPushingToPlatform,
    Guid PublisherId
) : IRequest;
