/*
 * Accepts landing requests under two routes, each tied to a landing target (QR scanner or scans),
 * by GET query string or by POST form. Every action hands off to one shared helper. The helper
 * builds a landing command from the current publisher id, the submitted query value, the target
 * and all URL query parameters, then sends it through MediatR. A successful result becomes a
 * redirect to the returned URI. A failed result adds error headers, and an exception is logged
 * unless it is a NotValidException. Every path other than success ends with the same static HTML
 * error page.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Exceptions;
using PublisherBackend.ConfigHub.Client.PublisherId;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using DecryptionError = PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.TryDecryptJalvevoCiphertext.JalvevoErrors;
using LandJalvevoUser = PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.LandJalvevoUser.Command;
using Microsoft.AspNetCore.Http;
using System.Text;
using Microsoft.Extensions.Logging;

namespace PublisherBackend.TokenRetriever.App.Controllers;

/// <summary>
/// Контроллер для взаимодействия с DaltaTec
/// </summary>
[ApiController]
[Route("api/daltatec")]
public class DaltaTecController : Controller
{
    /// <summary>
    /// Used as the body of every unsuccessful landing, whether the command reported failure or
    /// threw.
    /// </summary>
    private static readonly string ErrorHtml = @"<html><head><title></title><meta charset=""utf-8""/></head><body>Ой, кажется, что-то пошло не так, пожалуйста, обратитесь в Центр поддержки «Пример» за уточнением информации — 8 800 000 00 00.</body></html>";

    private readonly IPublisherIdAccessor _publisherIdAccessor;

    private readonly IMediator _mediator;

    private readonly ILogger<DaltaTecController> _logger;

    /// <summary> .ctor </summary>
    public DaltaTecController(
        IPublisherIdAccessor publisherIdAccessor,
        IMediator mediator,
        ILogger<DaltaTecController> logger)
    {
        _publisherIdAccessor = publisherIdAccessor;
        _mediator = mediator;
        _logger = logger;
    }

    [HttpGet("land-to-qr-scanner")]
    public async Task<ActionResult> LandToQrScannerGet([FromQuery] string query, CancellationToken cancellationToken)
    {
        return await LandCustomer(query, LandJalvevoUser.LandingOptions.QrScanner, cancellationToken);
    }

    [HttpGet("land-to-scans")]
    public async Task<ActionResult> LandToScansGet([FromQuery] string query, CancellationToken cancellationToken)
    {
        return await LandCustomer(query, LandJalvevoUser.LandingOptions.Scans, cancellationToken);
    }

    [HttpPost("land-to-qr-scanner")]
    public async Task<ActionResult> LandToQrScannerPost([FromForm] string query, CancellationToken cancellationToken)
    {
        return await LandCustomer(query, LandJalvevoUser.LandingOptions.QrScanner, cancellationToken);
    }

    [HttpPost("land-to-scans")]
    public async Task<ActionResult> LandToScansPost([FromForm] string query, CancellationToken cancellationToken)
    {
        return await LandCustomer(query, LandJalvevoUser.LandingOptions.Scans, cancellationToken);
    }

    private async Task<ActionResult> LandCustomer(string jalvevoQuery, LandJalvevoUser.LandingOptions landTo, CancellationToken cancellationToken)
    {
        // Only the URL query string is copied, even for POST routes whose value arrives in
        // jalvevoQuery. StringValues.ToString joins a repeated key's values with commas, so
        // ?a=1&a=2 yields "1,2".
        var query = Request.Query.ToDictionary(x => x.Key, x=> x.Value.ToString());

        var request = new LandJalvevoUser(_publisherIdAccessor.GetCurrent(), jalvevoQuery, landTo, query);

        try
        {
            var result = await _mediator.Send(request, cancellationToken);

            if (result.IsSuccess)
            {
                return Redirect(result.Uri.ToString());
            }

            // X-Error-Code carries the raw error. The lookup below uses an empty-string key when
            // Error is null. A key missing from ErrorsDescriptions makes the indexer throw, which
            // the catch below handles, and the request still gets the error page.
            HttpContext.Response.Headers.Add("X-Error-Code", result.Error);
            HttpContext.Response.Headers.Add("X-Error-Name", DecryptionError.ErrorsDescriptions[result.Error ?? ""]);
        }
        catch (Exception e)
        {
            // NotValidException is not logged, while every other exception is. Both then fall
            // through to the error page.
            if (e is not NotValidException)
            {
                _logger.LogError(e, "Failed to process DaltaTec landing request.");
            }
        }

        return Content(ErrorHtml, "text/html", Encoding.UTF8);
    }
}
