namespace Valvoria.IssuingService.Services;

/// <summary>One configured identity provider's OAuth application (Sign in with Google / GitHub).</summary>
public sealed record OAuthApp(string ClientId, string ClientSecret);

/// <summary>
/// Customer-login (OAuth) configuration: which providers are configured. A provider's sign-in option is
/// available once its app is set; there is no global on/off switch.
/// </summary>
public sealed class OAuthOptions
{
    /// <summary>Google OAuth app, or null when not configured.</summary>
    public OAuthApp? Google { get; init; }

    /// <summary>GitHub OAuth app, or null when not configured.</summary>
    public OAuthApp? GitHub { get; init; }

    /// <summary>The configured app for a provider id ("google"/"github"), or null.</summary>
    public OAuthApp? Get(string provider) => provider switch
    {
        "google" => Google,
        "github" => GitHub,
        _ => null,
    };

    /// <summary>True when an app is configured for a provider.</summary>
    public bool Has(string provider) => Get(provider) is not null;

    /// <summary>True when at least one provider is configured.</summary>
    public bool AnyEnabled => Google is not null || GitHub is not null;
}
