/*
 * Record pairing a tier name with a string-to-string entitlements map; the record holds a
 * reference to that dictionary, which can still be modified.
 */
using System.Collections.Generic;

namespace Valvoria.IssuingService;

public sealed record UpsertTierRequest(string Name, Dictionary<string,string> Entitlements);
