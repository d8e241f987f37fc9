using System.Globalization;
using System.Resources;
using Valvoria.Resources;

namespace Valvoria.Resources;

/// <summary>
/// Structured translatable messages, backed by the embedded Valvoria.Resources.Messages
/// resources. ResourceManager picks the culture from CultureInfo.CurrentUICulture and falls
/// back to the neutral resources; a key missing everywhere is returned as-is.
/// </summary>
public static class Messages
{
    private static readonly ResourceManager Rm = new(
        "Valvoria.Resources.Messages",
        typeof(Messages).Assembly);

    /// <summary>
    /// If the key is missing from every culture, the key itself is returned, so callers never
    /// receive null.
    /// </summary>
    public static string Get(string key) =>
        Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;

    /// <summary>
    /// The culture passed to Format also controls how numbers and dates in args are rendered.
    /// </summary>
    public static string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentUICulture, Get(key), args);
}
