namespace CYREZA.Core.Recording;

/// <summary>Words transcribed online versus offline for one day, when known. Old notes carry no engine, so their words are kept apart as unknown.</summary>
public readonly record struct EngineSplit(
    int OnlineWords,
    int OfflineWords,
    int UnknownWords,
    int OnlineCount = 0,
    int OfflineCount = 0,
    int UnknownCount = 0)
{
    /// <summary>
    /// Unknown words are left out, so the percentages describe only notes whose engine was
    /// recorded.
    /// </summary>
    private int KnownWords => OnlineWords + OfflineWords;

    /// <remarks>Zero when the day has no known engine.</remarks>
    public int OnlinePercent => KnownWords == 0 ? 0 : (int)Math.Round(OnlineWords * 100.0 / KnownWords);

    /// <summary>
    /// Derived from the rounded online share so the two always total 100; for example 1 online word
    /// out of 3 gives 33 and 67.
    /// </summary>
    public int OfflinePercent => KnownWords == 0 ? 0 : 100 - OnlinePercent;
}

/// <summary>The busiest day and its detail, for one period.</summary>
public readonly record struct BestDayInsight(DateOnly Day, int Words, DeliveryDestination TopApp, int PeakHourStart);
