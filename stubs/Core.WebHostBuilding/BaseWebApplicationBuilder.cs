// Stand-in for the company library Core.WebHostBuilding: creates the web application builder and maps known exceptions to HTTP answers.
using System.Reflection;
using Core.Exceptions;
using FluentValidation;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace Core.WebHostBuilding.WebApplicationBuilderExtensions;

public sealed class WebApplicationBuilderOptions
{
    public string[] Args { get; set; } = [];

    public Assembly Assembly { get; set; } = null!;

    public string RootPath { get; set; } = "./";

    public string BaseSectionName { get; set; } = "";
}

public static class BaseWebApplicationBuilder
{
    public static WebApplicationBuilder CreateBuilder(WebApplicationBuilderOptions options)
    {
        // A content root given in the arguments (as WebApplicationFactory does) wins over RootPath.
        var argsSetContentRoot = options.Args.Any(arg =>
            arg.TrimStart('-', '/').StartsWith("contentRoot", StringComparison.OrdinalIgnoreCase));
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = options.Args,
            ApplicationName = options.Assembly.GetName().Name,
            ContentRootPath = argsSetContentRoot ? null : options.RootPath
        });
        builder.Services.Configure<MvcOptions>(mvc => mvc.Filters.Add<KnownExceptionFilter>());
        return builder;
    }
}

internal sealed class KnownExceptionFilter : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        IActionResult? result = context.Exception switch
        {
            ValidationException e when e.Errors.Any() => new BadRequestObjectResult(e.Errors
                .Select(f => new { propertyName = f.PropertyName, errorMessage = f.ErrorMessage })
                .ToList()),
            ValidationException or NotValidException or FormatException =>
                new BadRequestObjectResult(new { message = context.Exception.Message }),
            NotFoundException => new NotFoundObjectResult(new { message = context.Exception.Message }),
            _ => null
        };
        if (result == null)
            return;

        context.Result = result;
        context.ExceptionHandled = true;
    }
}
