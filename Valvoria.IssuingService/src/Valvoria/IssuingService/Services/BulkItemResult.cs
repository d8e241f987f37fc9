/*
 * Holds one item's outcome as an id, a status string with fixed codes, and detail text.
 */
namespace Valvoria.IssuingService.Services;
    public sealed record BulkItemResult(string Id, string Status, string Detail)
    {
        public const string Ok = "ok";
        public const string NotFound = "not_found";
        public const string Invalid = "invalid";
    
        /// <summary>
        /// Exact case-sensitive comparison, so any other status, null included, counts as not ok.
        /// </summary>
        public bool IsOk => Status == Ok;
    }
