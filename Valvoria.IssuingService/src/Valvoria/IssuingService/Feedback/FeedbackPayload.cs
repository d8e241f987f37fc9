namespace Valvoria.IssuingService.Feedback;

/// <summary>A feedback or bug report as posted to the relay.</summary>
public sealed record FeedbackPayload
{
    public required string Product { get; init; }

    public required string Version { get; init; }

    public required string Os { get; init; }

    public required string Message { get; init; }

    public required string Category { get; init; }

    /// <summary>
    /// Null drops the field from the posted JSON, since the sender ignores nulls.
    /// </summary>
    public string? Email { get; init; }
}
