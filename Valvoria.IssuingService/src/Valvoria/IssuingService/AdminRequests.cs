namespace Valvoria.IssuingService;

/// <summary>Product feedback from the admin console; Email and Category are optional.</summary>
public sealed record FeedbackRequest(string? Message, string? Email, string? Category);
