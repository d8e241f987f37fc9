using System.Globalization;
using System.Resources;
namespace Valvoria.IssuingService.Resources;
// Typed accessor over the UiMessages resources. A missing entry falls back to the key itself.
public static class UiMessages
{
    private static readonly ResourceManager Rm = new("Valvoria.IssuingService.Resources.UiMessages", typeof(UiMessages).Assembly);
    /// <summary>
    /// Looked up in the current UI culture on each call; a key with no entry comes back unchanged.
    /// </summary>
    public static string Get(string key) => Rm.GetString(key, CultureInfo.CurrentUICulture) ?? key;
    /// <summary>
    /// A format string missing from the resources is the key itself, so its placeholders decide the
    /// output.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(CultureInfo.CurrentUICulture, Get(key), args);
    public static Dictionary<string, string> Bundle(params string[] keys)
    {
        var d = new Dictionary<string, string>();
        // A repeated key is written once; the last write wins with the same value.
        foreach (var k in keys) d[k] = Get(k);
        return d;
    }
    // Every label, so no hand-kept key list is needed. The keys are enumerated once per process.
    private static List<string>? _keys;
    public static Dictionary<string, string> All()
    {
        // The check is unlocked, so two first callers may both build the list; each builds the
        // same list.
        if (_keys == null)
        {
            var keys = new List<string>();
            // Keys come from the invariant set only; a key present only in a culture file is not
            // listed.
            var set = Rm.GetResourceSet(CultureInfo.InvariantCulture, createIfNotExists: true, tryParents: true);
            if (set != null) foreach (System.Collections.DictionaryEntry e in set) if (e.Key is string s) keys.Add(s);
            keys.Sort(StringComparer.Ordinal);
            _keys = keys;
        }
        var d = new Dictionary<string, string>(_keys.Count);
        foreach (var k in _keys) d[k] = Get(k);
        return d;
    }
}
