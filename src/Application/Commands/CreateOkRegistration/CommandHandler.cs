using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.CreateOkRegistration;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateOkRegistration
{
	/// <summary>
	/// Command handler
	/// </summary>
	public class CommandHandler : IRequestHandler<Command>
	{
		private readonly IMediator _mediator;
		private readonly IConfigHubClient _configHub;
		private readonly HttpContext _httpContext;
		public CommandHandler(IMediator mediator, IHttpContextAccessor httpContextAccessor, IConfigHubClient configHub)
		{
			_mediator = mediator;
			_configHub = configHub;
			_httpContext = httpContextAccessor.HttpContext;
		}

		/// <summary>
		/// Answers with a 302 redirect carrying a fresh token, or with 403 when the publisher's
		/// config does not allow authorization by customer id or no logged-in user id is given.
		/// Either way the result is written to the response, and the returned Unit carries nothing.
		/// </summary>
		public async Task<Unit> Handle(Command request, CancellationToken ct)
		{
			var authorizationByCustomerConfig = await _configHub.GetValue<CustomAuthorizationConfig>("customerManagement.authorization.custom", request.PublisherId);
			if (!authorizationByCustomerConfig.IsAuthorizeByCustomerId || string.IsNullOrEmpty(request.LoggedUserId))
			{
				_httpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
				return Unit.Value;
			}
			var cmd = new TryRegisterUserAndGetHisTokenLight.Command(request.PublisherId, request.LoggedUserId, request.QueryParamsDictionary);
			var token = await _mediator.Send(cmd, ct);

			// The token goes out as the only query parameter, so the redirect target has no path
			// beyond the domain root.
			KeyValuePair<string, StringValues>[] queryParameter = { new KeyValuePair<string, StringValues>("token", token.Token.ToString()), };
			var publisherDomain = await _mediator.Send(new ConfigHub.Contracts.PublisherDomains.GetDefaultDomainByPublisherId.Query(request.PublisherId), ct);
			// Falls back to the host of the incoming request when the publisher has no default
			// domain configured.
			HostString host = _httpContext.Request.Host;
			if(!string.IsNullOrEmpty(publisherDomain))
			{
				host = new HostString(publisherDomain);
			}

			var url = Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(
				Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute("https", host).TrimEnd('/'),
				queryParameter
			);
			// Headers.Add throws if a Location header is already present on the response.
			_httpContext.Response.Headers.Add("Location", url);
			_httpContext.Response.StatusCode = StatusCodes.Status302Found;
			return Unit.Value;
		}
	}
}
