/*
 * Issues a customer token. Under a lock keyed by the customer id, it reads the publisher's token
 * lifetime from config and saves a new token with that expiry. It then writes the token id to the
 * token cache with the same lifetime and returns the token id and expiry. A validator requires a
 * customer id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenManagement.Options;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.CreateCustomerToken;
using Core.Locking;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateCustomerToken
{
	/// <summary>
	/// Command handler
	/// </summary>
	internal sealed class CommandHandler : IRequestHandler<Command, TokenInfo>
	{
		private readonly ITokenCacheManager _cacheManager;
		private readonly PublisherBackendDbContext _dbContext;
		private readonly IConfigHubClient _configHub;
		private readonly ILockManager _lockManager;

		public CommandHandler(
			ITokenCacheManager cacheManager,
			ILockManager lockManager,
			PublisherBackendDbContext dbContext,
			IConfigHubClient configHub
		)
		{
			_cacheManager = cacheManager;
			_lockManager = lockManager;
			_dbContext = dbContext;
			_configHub = configHub;
		}

		public async Task<TokenInfo> Handle(Command request, CancellationToken ct)
		{
			// multiple token creation weakly effects performance, use lock to avoid unneeded requests.
			using var cacheLock = await _lockManager.TryAcquire($"token.{request.CustomerId}");

			// The lifetime is set per publisher. ToTtl turns it into the duration used for both
			// the stored expiry and the cache entry, so the database and cache share one duration.
			var customerTokenLifetimeConfig = await _configHub.GetValue<AuthorizationCustomerTokenLifetimeConfig>("customerManagement.authorization.customerTokenLifetime", request.PublisherId);
			var customerTokenTtl = customerTokenLifetimeConfig.ToTtl();

			var token = new CustomerToken
			{
				Id = Guid.NewGuid(),
				CustomerId = request.CustomerId,
				CreatedAt = DateTime.UtcNow,
				ExpiresAt = DateTime.UtcNow + customerTokenTtl,
				PublisherId = request.PublisherId
			};
			// The token is committed to the database before it is cached. If the cache write
			// fails, a stored token remains that this call never returns.
			await _dbContext.CustomerTokens.AddAsync(token, ct);
			await _dbContext.SaveChangesAsync(ct);
			await _cacheManager.Write(request.CustomerId, token.Id, request.PublisherId, customerTokenTtl);

			return new TokenInfo(token.Id, token.ExpiresAt);
		}
	}

	/// <summary>
	/// Rejects commands whose customer id is null, empty or whitespace, with the message "missing".
	/// </summary>
	public sealed class Validator : AbstractValidator<Command>
	{
		public Validator()
		{
			RuleFor(x => x.CustomerId).NotEmpty().WithMessage("missing");
		}
	}
}
