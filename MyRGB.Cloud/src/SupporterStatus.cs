namespace MyRGB.Cloud;

/// <summary>
/// Where a user's support stands: whether it's active, until when, and whether
/// the supporter badge is shown.
/// </summary>
public sealed record SupporterStatus(bool Active, DateTimeOffset? Until, bool ShowBadge);
