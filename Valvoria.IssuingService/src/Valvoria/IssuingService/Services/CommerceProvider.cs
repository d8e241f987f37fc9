namespace Valvoria.IssuingService.Services;

/// <summary>Commerce platforms whose webhooks <see cref="CommerceWebhooks"/> verifies and maps.</summary>
public enum CommerceProvider
{
    Stripe,
    LemonSqueezy,
    Paddle,
    FastSpring,
}
