namespace Valvoria.IssuingService.Feedback;

/// <summary>Whether the report reached the relay.</summary>
public sealed record FeedbackResult(bool Forwarded);
