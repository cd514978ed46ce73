/*
 * Reports an activation attempt's success and message; ValidUntilUtc is null unless the caller
 * supplies it.
 */
namespace Galretor.AiComicDrama;

internal sealed record ActivationResult(
    bool Success,
    string Message,
    DateTimeOffset? ValidUntilUtc = null);
