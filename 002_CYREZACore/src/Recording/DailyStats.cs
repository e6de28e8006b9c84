namespace CYREZA.Core.Recording;

/// <summary>Words and recording time for one day.</summary>
public readonly record struct DailyStats(DateOnly Day, int Words, TimeSpan RecordingTime);

/// <summary>Words attributed to one delivery destination.</summary>
public readonly record struct AppUsage(DeliveryDestination Destination, int Words);

/// <summary>Words attributed to one detected language.</summary>
public readonly record struct LanguageUsage(string Code, int Words);
