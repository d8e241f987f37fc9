using System.Text;

namespace Valvoria.Licensing;

/// <summary>
/// The canonical signed bytes of a <see cref="LeaseDocument"/>. Fixed order, no whitespace:
/// <c>krlease1|&lt;key&gt;|&lt;machineId&gt;|&lt;product&gt;|&lt;licensee&gt;|&lt;tier&gt;|&lt;licenseExpiryUtc&gt;|&lt;leaseExpiresUtc&gt;</c>
/// then, omitted when absent, <c>|ent=&lt;entitlements serialized exactly as
/// <see cref="CanonicalPayload"/> does&gt;</c> and <c>|trial</c>. An absent/empty licenseExpiryUtc
/// contributes an empty field.
/// </summary>
public static class LeaseCanonicalPayload
{
    /// <summary>Format marker at the start of the canonical bytes.</summary>
    public const string Version = "krlease1";

    public static byte[] Build(LeaseDocument lease)
    {
        var sb = new StringBuilder();
        // The field order and the '|' separators are part of the signature; the signer and the
        // validator both build through this method.
        sb.Append(Version).Append('|')
          .Append(lease.Key).Append('|')
          .Append(lease.MachineId).Append('|')
          .Append(lease.Product).Append('|')
          .Append(lease.Licensee).Append('|')
          .Append(lease.Tier).Append('|')
          .Append(lease.LicenseExpiryUtc ?? string.Empty).Append('|')
          .Append(lease.LeaseExpiresUtc);
        // A null or empty map adds nothing, so signing with an empty map gives the same bytes as
        // signing with none.
        if (lease.Entitlements != null && lease.Entitlements.Count > 0)
            sb.Append("|ent=").Append(CanonicalPayload.SerializeEntitlements(lease.Entitlements));
        if (lease.Trial)
            sb.Append("|trial");
        // UTF-8 keeps the bytes identical across platforms for non-ASCII licensee names.
        return Encoding.UTF8.GetBytes(sb.ToString());
    }
}
