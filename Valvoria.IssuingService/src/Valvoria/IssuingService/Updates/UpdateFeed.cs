/*
 * Immutable records model a product's update feed for one channel: the latest version with its
 * link, plus releases listing titled items.
 */
namespace Valvoria.IssuingService.Updates;

/// <summary>
/// Dates stay as plain strings, and nothing here parses them.
/// </summary>
public sealed record VersionFeedLatest(string Version, string Date, string Url);
public sealed record VersionFeedItem(string Title, string Summary);
public sealed record VersionFeedRelease(string Version, string Date, List<VersionFeedItem> Items);
public sealed record VersionFeed(string Product, string Channel, VersionFeedLatest Latest, List<VersionFeedRelease> Releases);

public sealed record UpdateNote(string Title, string Summary, string Version);
