namespace Valvoria.Client;

/// <summary>The on-disk copy of the last verified lease. Reads never throw.</summary>
internal static class LeaseCache
{
    public static string? TryRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    public static void Write(string path, string leaseJson)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, leaseJson);
    }
}
