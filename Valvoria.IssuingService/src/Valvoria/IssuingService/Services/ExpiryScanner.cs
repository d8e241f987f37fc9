namespace Valvoria.IssuingService.Services;

/// <summary>Pure, idempotent policy for "licenses about to expire". No network, no clock reads (nowUtc is a parameter)
/// so it is unit-testable; the caller supplies the ledger of already-sent (licenseId, kind) pairs.</summary>
public static class ExpiryScanner
{
    /// <summary>Lead windows: 30 / 14 / 3 days.</summary>
    public static readonly int[] DefaultLeadDays = { 30, 14, 3 };

    public static List<DueNotification> Due(IEnumerable<LicenseSnapshot> licenses, ISet<(string LicenseId, string Kind)> alreadySent, DateTime nowUtc, int[]? leadDays = null)
    {
        // Non-positive leads are dropped and the rest sorted ascending, so the smallest window
        // that fits wins.
        var leads = (leadDays ?? DefaultLeadDays).Where(d => d > 0).OrderBy(d => d).ToArray();
        var due = new List<DueNotification>();

        foreach (var license in licenses)
        {
            if (license.Revoked || string.IsNullOrWhiteSpace(license.ContactEmail)) continue;

            // Expired or expiry-less licences only reach the seat-limit check.
            if (!license.Trial && license.ExpiryUtc is { } expiry && expiry > nowUtc)
            {
                // Kind buckets are the lowest matching lead day, matching the documented 30/14/3 contract independent of order.
                int daysLeft = (int)Math.Ceiling((expiry - nowUtc).TotalDays);
                foreach (int lead in leads)
                {
                    if (daysLeft <= lead)
                    {
                        string kind = $"expiry-{lead}";
                        // If this bucket was already sent, nothing is added, not even a wider
                        // bucket. A licence moving from 14 to 3 days still gets "expiry-3" later.
                        if (alreadySent.Contains((license.Id, kind))) break;
                        due.Add(new DueNotification(license.Id, kind, license.ContactEmail, daysLeft));
                        break;
                    }
                }
            }

            // Zero or negative seats mean no seat-limit warning. The warning fires once per
            // licence, even if usage drops and rises again.
            if (license.Seats > 0 && license.Used >= license.Seats && !alreadySent.Contains((license.Id, "seat-limit")))
                due.Add(new DueNotification(license.Id, "seat-limit", license.ContactEmail, null));
        }
        // The caller must record sent pairs into alreadySent, or the same notifications return on
        // every scan.
        return due;
    }
}
