/*
 * Wraps a single FluentValidation failure in a ValidationException with an optional message, so it
 * can be thrown directly.
 */
using FluentValidation;
using FluentValidation.Results;

namespace PublisherBackend.TokenRetriever.App.Infrastructure;

public static class ValidationFailureExtensions
{
    public static ValidationException ToException(this ValidationFailure failure, string message = null) =>
        new(message, new[] { failure });
}
