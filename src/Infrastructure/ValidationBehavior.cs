/*
 * MediatR pipeline step that awaits each registered validator of the request in turn and gathers
 * every failure. It throws one ValidationException holding all of them before the handler can run.
 */
using FluentValidation;
using MediatR;

namespace PublisherBackend.TokenRetriever.App.Infrastructure;

/// <summary>
/// Runs every validator of the request before its handler and throws the failures together.
/// </summary>
public sealed class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse>
    where TRequest : notnull
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators)
    {
        _validators = validators;
    }

    public async Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken, RequestHandlerDelegate<TResponse> next)
    {
        var failures = new List<FluentValidation.Results.ValidationFailure>();

        // Every validator runs even after an earlier one has failed, so the caller sees all errors
        // together.
        foreach (var validator in _validators)
        {
            var result = await validator.ValidateAsync(request, cancellationToken);
            failures.AddRange(result.Errors);
        }

        // With no validators registered, the list stays empty and the request goes straight on to
        // next.
        if (failures.Count > 0)
        {
            throw new ValidationException(failures);
        }

        return await next();
    }
}
