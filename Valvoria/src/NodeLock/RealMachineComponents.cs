/*
 * Gathers three named host components in a fixed order for MachineFingerprint.Current to hash: a
 * machine id, the host name, and the OS platform with its major version. The machine id comes from
 * the platform's own source (a Windows registry query, a Linux machine-id file, macOS ioreg), else
 * from a random id persisted under local application data. Each lookup catches its own exceptions
 * and substitutes a fallback value, so collection degrades rather than failing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Valvoria.NodeLock;

/// <summary>
/// Collects the real OS-level machine components: a stable machine id, the hostname, and an
/// OS descriptor. Deterministic per machine for a given OS platform.
/// </summary>
public sealed class RealMachineComponents : IMachineComponents
{
    public IReadOnlyList<KeyValuePair<string, string>> Collect()
    {
        // Order matters: "machine-guid" lands at index 0, the one component
        // MachineFingerprint.Matches requires to match exactly, while the other two may drift
        // within tolerance.
        return new List<KeyValuePair<string, string>>
        {
            new("machine-guid", MachineGuid()),
            new("machine-name", SafeMachineName()),
            new("os", OsDescriptor()),
        };
    }

    private static string SafeMachineName()
    {
        try { return Environment.MachineName; }
        catch { return "unknown-host"; }
    }

    private static string OsDescriptor()
    {
        try
        {
            var os = Environment.OSVersion;
            // Only the major version is kept, so minor OS updates do not change the component;
            // e.g. Platform Win32NT with version 10.0.x gives "Win32NT:10".
            return os.Platform + ":" + os.Version.Major;
        }
        catch { return "unknown-os"; }
    }

    private static string MachineGuid()
    {
        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var guid = WindowsMachineGuid();
                // A null or empty registry result leaves the if chain and reaches the persisted
                // fallback below.
                if (!string.IsNullOrEmpty(guid)) return guid;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // The two files are tried in order; the first with non-empty trimmed content wins,
                // otherwise control falls through to the fallback.
                foreach (var p in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(p))
                    {
                        var v = File.ReadAllText(p).Trim();
                        if (v.Length > 0) return v;
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                var uuid = MacPlatformUuid();
                if (!string.IsNullOrEmpty(uuid)) return uuid;
            }
        }
        catch { /* fall through to the persisted fallback */ }
        return PersistedFallbackId();
    }

    private static string? WindowsMachineGuid()
    {
        try
        {
            var psi = new ProcessStartInfo("reg",
                @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            // Output is read to the end before waiting, so a full stdout pipe cannot stall the
            // child; the wait is capped at three seconds and its result ignored.
            proc.WaitForExit(3000);
            foreach (var line in output.Split('\n'))
            {
                var idx = line.IndexOf("REG_SZ", StringComparison.Ordinal);
                // Takes the rest of the first line containing "REG_SZ", trimmed; e.g. "MachineGuid
                // REG_SZ    abc" yields "abc".
                if (idx >= 0) return line.Substring(idx + "REG_SZ".Length).Trim();
            }
        }
        catch { /* fall through */ }
        return null;
    }

    private static string? MacPlatformUuid()
    {
        try
        {
            var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-rd1 -c IOPlatformExpertDevice")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var proc = Process.Start(psi);
            if (proc == null) return null;
            var output = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(3000);
            var ki = output.IndexOf("IOPlatformUUID", StringComparison.Ordinal);
            if (ki >= 0)
            {
                // Locates the first '=' after the key, then the quoted value after it; a missing
                // '=' makes IndexOf throw, which the catch turns into null.
                var open = output.IndexOf('"', output.IndexOf('=', ki));
                var close = output.IndexOf('"', open + 1);
                if (open >= 0 && close > open) return output.Substring(open + 1, close - open - 1);
            }
        }
        catch { /* fall through */ }
        return null;
    }

    /// <summary>
    /// Persisted per-machine id every platform falls back to, so machine binding is never
    /// disabled by a missing hardware UUID: <c>machine.id</c> in a Valvoria folder under the
    /// local application data directory, generated once and reused.
    /// </summary>
    private static string PersistedFallbackId()
    {
        try
        {
            var configDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvoria");
            Directory.CreateDirectory(configDir);
            var idFile = Path.Combine(configDir, "machine.id");
            if (File.Exists(idFile))
            {
                var existing = File.ReadAllText(idFile).Trim();
                // An existing but empty file is not reused; a new id is generated and overwrites
                // it.
                if (existing.Length > 0) return existing;
            }
            // "N" format gives 32 hex digits without hyphens, created once and reused on later
            // runs.
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(idFile, id);
            return id;
        }
        catch
        {
            // When the folder or file cannot be used, the id is derived from the host name, so it
            // then tracks the machine-name component.
            return "fallback:" + SafeMachineName();
        }
    }
}
