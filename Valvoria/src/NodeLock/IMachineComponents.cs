using System.Security.Cryptography;

namespace Valvoria.NodeLock;

/// <summary>Provides hardware component readings for node-lock fingerprinting.</summary>
public interface IMachineComponents
{
    /// <summary>
    /// Readings are ordered key/value pairs, so duplicate keys can be returned.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, string>> Collect();
}
