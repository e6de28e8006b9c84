/*
 * Builds the recordings statistics page entirely in code and rebuilds it from scratch on every
 * Render call. Render runs when the page is constructed, when the store raises Changed (marshalled
 * onto the dispatcher queue captured at construction), when the window is activated, and when a
 * range segment is clicked. Each pass turns the selected range into an inclusive pair of local
 * dates, asks the store for that range's figures and appends cards and sections for them, then
 * appends the all-time block. Every builder reads brushes and the mono font that CacheResources
 * resolves once through ThemeResources, so that lookup must finish before the first Render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CYREZA.App.Design;
using CYREZA.Core.App;
using CYREZA.Core.Recording;

namespace CYREZA.App.Views.Stats;

/// <summary>
/// The recordings statistics: a range picker with the range's figures, then the all-time ones.
/// Built in code from the same brushes as the Settings page; every figure comes from
/// RecordingsStore's analytics.
/// </summary>
public sealed partial class StatsPage
{
    /// <summary>
    /// The picker shows these ranges in the order of the Ranges table below, not in the order of
    /// this enum.
    /// </summary>
    private enum StatsRange
    {
        Last7Days,
        Last30Days,
        Last90Days,
        ThisMonth,
        AllTime,
    }

    /// <summary>
    /// Sets the picker's segments from left to right and the label shown on each one.
    /// </summary>
    private static readonly (StatsRange Range, string Label)[] Ranges =
    {
        (StatsRange.Last7Days, "Last 7 days"),
        (StatsRange.Last30Days, "Last 30 days"),
        (StatsRange.Last90Days, "Last 90 days"),
        (StatsRange.ThisMonth, "This month"),
        (StatsRange.AllTime, "All time"),
    };

    /// <summary>
    /// Height in pixels of the busiest day's bar; every other bar is scaled against it.
    /// </summary>
    private const double ChartHeight = 120;

    private readonly AppCoordinator _coordinator;
    /// <summary>
    /// Taken on the constructing thread, so the Changed handler's TryEnqueue runs Render back on
    /// that thread.
    /// </summary>
    private readonly Microsoft.UI.Dispatching.DispatcherQueue _dispatcherQueue = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// The selected range. It survives re-renders because only a segment click changes it.
    /// </summary>
    private StatsRange _range = StatsRange.Last7Days;

    /// <summary>
    /// Assigned in CacheResources before the first Render; the null! only satisfies the compiler
    /// until then.
    /// </summary>
    private Brush _textPrimary = null!;
    private Brush _textSecondary = null!;
    private Brush _textTertiary = null!;
    private Brush _cardBackground = null!;
    private Brush _cardStroke = null!;
    private Brush _controlFillDefault = null!;
    private Brush _controlFillSecondary = null!;
    private Brush _accent = null!;
    private FontFamily _mono = null!;

    public StatsPage(Window window, AppCoordinator coordinator)
    {
        InitializeComponent();
        _coordinator = coordinator;
        // Must come before Render, because every builder reads these cached brushes.
        CacheResources(window);
        // Kept in a variable so the same delegate instance can be removed when the window closes.
        EventHandler onStoreChanged = (_, _) => _dispatcherQueue.TryEnqueue(Render);
        _coordinator.Store.Changed += onStoreChanged;
        // The store outlives the window (the shell is rebuilt on every open).
        window.Closed += (_, _) => _coordinator.Store.Changed -= onStoreChanged;
        // Day-based figures (ranges, streaks, the heatmap) follow the date: a window left open
        // overnight shows today's figures when it is brought back.
        window.Activated += (_, args) =>
        {
            // Activated also fires when the window loses focus; only gaining focus re-renders.
            if (args.WindowActivationState != WindowActivationState.Deactivated)
            {
                Render();
            }
        };
        Render();
    }

    private void CacheResources(Window window)
    {
        // ThemeResources resolves each key under the theme the window's root forces, so the
        // brushes match that window rather than the OS theme.
        var r = new ThemeResources(window);
        _textPrimary = (Brush)r["TextFillColorPrimaryBrush"];
        _textSecondary = (Brush)r["TextFillColorSecondaryBrush"];
        _textTertiary = (Brush)r["TextFillColorTertiaryBrush"];
        _cardBackground = (Brush)r["CardBackgroundFillColorDefaultBrush"];
        _cardStroke = (Brush)r["CardStrokeColorDefaultBrush"];
        _controlFillDefault = (Brush)r["ControlFillColorDefaultBrush"];
        _controlFillSecondary = (Brush)r["ControlFillColorSecondaryBrush"];
        _accent = (Brush)r["WinAccentBrush"];
        _mono = (FontFamily)r["CYREZAMonoFont"];
    }

    private void Render()
    {
        // The picker is rebuilt on each pass so that the filled segment follows _range.
        RangePickerHost.Child = BuildRangePicker();
        // Everything below is appended to an emptied host, so each Render call replaces the whole
        // page body.
        ContentHost.Children.Clear();
        RecordingsStore store = _coordinator.Store;
        (DateOnly start, DateOnly end) = RangeDates(store);

        // When the range has no content only a message is shown, but the all-time block below is
        // still appended.
        TranscriptStats stats = store.StatsInRange(start, end);
        if (!stats.HasContent)
        {
            ContentHost.Children.Add(new TextBlock
            {
                Text = "No words dictated in this range yet.",
                FontSize = 14,
                Foreground = _textSecondary,
            });
        }
        else
        {
            // The Time saved card includes the assumed typing speed with no decimals, so an
            // assumed speed of 40 shows as "(typing at 40 wpm)".
            ContentHost.Children.Add(BuildCardRow(
                ("Words", stats.TotalWords.ToString("N0")),
                ("Time recorded", FormatDuration(stats.TotalRecordingTime)),
                ("Time saved", $"{FormatDuration(stats.TimeSaved)} (typing at {stats.AssumedTypingWpm:0} wpm)")));
            // Every section below queries the store with the same inclusive start and end dates.
            ContentHost.Children.Add(BuildSection("Words per day", BuildDailyChart(store.DailyStatsInRange(start, end))));
            ContentHost.Children.Add(BuildSection("Words by hour of day", BuildHourlyCells(store.HourlyWordCounts(start, end))));
            ContentHost.Children.Add(BuildSection("Top apps",
                BuildList(store.TopAppsInRange(start, end).Select(a => (a.Destination.AppName, a.Words)))));
            ContentHost.Children.Add(BuildSection("Languages",
                BuildList(store.LanguageBreakdown(start, end).Select(l => (l.Code, l.Words)))));
            ContentHost.Children.Add(BuildSection("Online and offline", BuildEngineSplit(store.EngineSplitInRange(start, end))));
            // The Best day section is left out when the store returns null for this range.
            if (store.BestDayInRange(start, end) is { } best)
            {
                ContentHost.Children.Add(BuildSection("Best day", BuildBestDay(best)));
            }
        }

        // Appended after both branches, so the lifetime figures show even when the range is empty.
        ContentHost.Children.Add(BuildAllTime(store));
    }

    /// <summary>Both ends inclusive, in local dates. All time runs from the oldest recording's
    /// day (today when there are none).</summary>
    private (DateOnly Start, DateOnly End) RangeDates(RecordingsStore store)
    {
        // Built from the local clock, so the range moves at local midnight.
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // Ranges count today as their last day: if today is the 15th, Last 7 days starts on the
        // 9th, and the 9th through the 15th inclusive is seven days. All time starts on the local
        // date of the oldest CreatedAt, or today when there are no recordings.
        DateOnly start = _range switch
        {
            StatsRange.Last7Days => today.AddDays(-6),
            StatsRange.Last30Days => today.AddDays(-29),
            StatsRange.Last90Days => today.AddDays(-89),
            StatsRange.ThisMonth => new DateOnly(today.Year, today.Month, 1),
            _ => store.Recordings.Count == 0
                ? today
                : DateOnly.FromDateTime(store.Recordings.Min(r => r.CreatedAt).LocalDateTime),
        };
        // The end date is always today, whatever the range.
        return (start, today);
    }

    // ---------- Range figures ----------

    private FrameworkElement BuildRangePicker()
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
        // A single transparent brush is shared by every segment for the backgrounds and edges that
        // should not show.
        var clear = new SolidColorBrush(Colors.Transparent);
        foreach ((StatsRange range, string label) in Ranges)
        {
            var segment = new Button
            {
                Content = label,
                Height = 28,
                Padding = new Thickness(12, 0, 12, 0),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(0),
                FontWeight = FontWeights.SemiBold,
                FontSize = 12,
            };
            // The same segmented look as the Settings page: the chosen segment is filled.
            if (range == _range)
            {
                // The chosen segment gets the default control fill in all three fill positions and
                // primary text.
                ButtonPalette.SetPalette(segment, _controlFillDefault, _controlFillDefault, _controlFillDefault,
                    _textPrimary, _textPrimary, clear);
            }
            else
            {
                // Unchosen segments are transparent, with secondary text in the first foreground
                // position and primary text in the second.
                ButtonPalette.SetPalette(segment, clear, clear, clear, _textSecondary, _textPrimary, clear);
            }
            // Each iteration captures its own range value, so every segment selects its own range
            // and then re-renders the whole page, picker included.
            segment.Click += (_, _) =>
            {
                _range = range;
                Render();
            };
            stack.Children.Add(segment);
        }
        // The secondary fill behind the segments forms the track that the chosen segment sits on.
        return new Border
        {
            Background = _controlFillSecondary,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(3),
            Child = stack,
        };
    }

    /// <summary>One bar per day, scaled to the busiest day; thinner bars when the range is long.</summary>
    private FrameworkElement BuildDailyChart(IReadOnlyList<DailyStats> days)
    {
        // Zero for an empty list, which the bar height below treats as a flat chart.
        int peak = days.Count == 0 ? 0 : days.Max(d => d.Words);
        // Width is 720 px divided among the days, minus the 2 px gap, clamped to between 2 and 24.
        // Seven days give 100.9, clamped to 24; ninety days give 6; a very long all-time range can
        // go below zero and is clamped to 2. The Math.Max keeps the division away from zero.
        double barWidth = Math.Clamp(720.0 / Math.Max(1, days.Count) - 2, 2, 24);
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Height = ChartHeight };
        foreach (DailyStats day in days)
        {
            // Height is proportional to the peak: with a peak of 400 words, a 100-word day is 0.25
            // × 120 = 30 px. Days with zero words keep a 2 px stub in the secondary fill.
            var bar = new Border
            {
                Width = barWidth,
                Height = peak == 0 ? 2 : Math.Max(2, day.Words / (double)peak * ChartHeight),
                CornerRadius = new CornerRadius(2),
                Background = day.Words == 0 ? _controlFillSecondary : _accent,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // Each bar's tooltip gives the date, the word count and the recording time.
            ToolTipService.SetToolTip(bar, $"{day.Day:ddd, MMM d}: {day.Words:N0} words, {FormatDuration(day.RecordingTime)}");
            bars.Children.Add(bar);
        }
        return bars;
    }

    /// <summary>24 cells, midnight to 11 pm, each as strong as its share of the busiest hour.</summary>
    private FrameworkElement BuildHourlyCells(IReadOnlyList<int> hours)
    {
        // The busiest hour sets full strength for the cells below.
        int peak = hours.Max();
        var grid = new Grid { ColumnSpacing = 3, RowSpacing = 4 };
        // Each entry gets its own star-sized column, so the cells share the width equally.
        for (int hour = 0; hour < hours.Count; hour++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The strength is the hour's share of the peak. HeatCell floors any non-zero strength
            // at 0.2, so an hour with 1 word against a peak of 100 is still drawn visibly.
            var cell = HeatCell(hours[hour] == 0 || peak == 0 ? 0 : hours[hour] / (double)peak);
            cell.Height = 24;
            ToolTipService.SetToolTip(cell, $"{hour:00}:00 — {hours[hour]:N0} words");
            Grid.SetColumn(cell, hour);
            grid.Children.Add(cell);
        }
        // Two auto-height rows: the cells in row 0 and the hour labels in row 1.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Labels sit at hours 0, 6, 12 and 18, each spanning six columns so the text is not cut
        // off by a single narrow column.
        foreach (int hour in new[] { 0, 6, 12, 18 })
        {
            var label = Caption($"{hour:00}:00");
            Grid.SetRow(label, 1);
            Grid.SetColumn(label, hour);
            Grid.SetColumnSpan(label, 6);
            grid.Children.Add(label);
        }
        return grid;
    }

    private FrameworkElement BuildEngineSplit(EngineSplit split)
    {
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(Value($"Online {split.OnlinePercent}%  ·  Offline {split.OfflinePercent}%"));
        // Older notes carry no engine; their words are shown apart rather than guessed.
        if (split.UnknownWords > 0)
        {
            // Words from notes with no engine recorded are shown as a separate count, outside the
            // percentages.
            stack.Children.Add(Caption($"{split.UnknownWords:N0} words from notes with no engine recorded"));
        }
        return stack;
    }

    private FrameworkElement BuildBestDay(BestDayInsight best)
    {
        var stack = new StackPanel { Spacing = 4 };
        // The day is written out with its weekday and month name, followed by its word count.
        stack.Children.Add(Value($"{best.Day:dddd, MMMM d} — {best.Words:N0} words"));
        // TopApp is null when none of that day's notes recorded where they went.
        if (best.TopApp is { } app)
        {
            stack.Children.Add(Caption($"Mostly into {app.AppName}"));
        }
        // The window runs two hours from its start, so a start of 14 reads "14:00–16:00".
        stack.Children.Add(Caption($"Busiest two hours: {best.PeakHourStart:00}:00–{best.PeakHourStart + 2:00}:00"));
        return stack;
    }

    // ---------- All time ----------

    private FrameworkElement BuildAllTime(RecordingsStore store)
    {
        // Lifetime figures come from the store, independent of the selected range.
        TranscriptStats lifetime = store.LifetimeStats;
        var stack = new StackPanel { Spacing = 20 };
        stack.Children.Add(Caption("ALL TIME"));
        // Dictations started comes from the coordinator's hotkey press count, not from the stored
        // recordings.
        stack.Children.Add(BuildCardRow(
            ("Words", lifetime.TotalWords.ToString("N0")),
            ("Time saved", FormatDuration(lifetime.TimeSaved)),
            ("Dictations started", _coordinator.HotkeyPressCount.ToString("N0"))));
        // Streaks go through Days for the singular and plural forms.
        stack.Children.Add(BuildCardRow(
            ("Current streak", Days(store.CurrentStreak)),
            ("Longest streak", Days(store.LongestStreak)),
            ("Apps dictated into", store.DistinctDestinationAppCount.ToString("N0"))));
        stack.Children.Add(BuildSection("Top apps, all time",
            BuildList(store.LifetimeTopApps().Select(a => (a.Destination.AppName, a.Words)))));
        stack.Children.Add(BuildSection("Last 12 weeks", BuildHeatmap(store.Heatmap84Days())));
        return stack;
    }

    /// <summary>84 days, oldest first, as 12 week columns of 7 days; levels 1–5 are five steps of
    /// the accent, level 0 an empty cell.</summary>
    private FrameworkElement BuildHeatmap(IReadOnlyList<int> levels)
    {
        // Fixed 14 px cells in 12 columns and 7 rows give room for 84 cells.
        var grid = new Grid { ColumnSpacing = 3, RowSpacing = 3, HorizontalAlignment = HorizontalAlignment.Left };
        for (int column = 0; column < 12; column++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        }
        for (int row = 0; row < 7; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(14) });
        }
        for (int i = 0; i < levels.Count; i++)
        {
            // The level is divided by 5, so level 1 becomes 0.2 and level 5 becomes 1.0; level 0
            // becomes an empty cell.
            var cell = HeatCell(levels[i] / 5.0);
            // Each run of 7 days fills one column from top to bottom: index 10 lands in column 1,
            // row 3. With the oldest day first, the top-left cell is the oldest.
            Grid.SetColumn(cell, i / 7);
            Grid.SetRow(cell, i % 7);
            grid.Children.Add(cell);
        }
        return grid;
    }

    // ---------- Building blocks ----------

    /// <summary>An empty cell at zero; otherwise the accent at the given strength.</summary>
    private Border HeatCell(double strength) => strength <= 0
        ? new Border { Background = _controlFillSecondary, CornerRadius = new CornerRadius(3) }
        : new Border { Background = _accent, Opacity = Math.Clamp(strength, 0.2, 1.0), CornerRadius = new CornerRadius(3) };

    /// <summary>
    /// Each card gets an equal star column, so a row of three cards splits the width into thirds.
    /// </summary>
    private FrameworkElement BuildCardRow(params (string Label, string Value)[] cards)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        for (int i = 0; i < cards.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var stack = new StackPanel { Spacing = 4 };
            // The card's label is uppercased and set in the caption style; its value is set large
            // beneath it.
            stack.Children.Add(Caption(cards[i].Label.ToUpperInvariant()));
            stack.Children.Add(new TextBlock
            {
                Text = cards[i].Value,
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Foreground = _textPrimary,
                TextWrapping = TextWrapping.Wrap,
            });
            var card = Card(stack);
            Grid.SetColumn(card, i);
            grid.Children.Add(card);
        }
        return grid;
    }

    /// <summary>
    /// A section is an uppercased caption above one card that wraps the given content.
    /// </summary>
    private FrameworkElement BuildSection(string title, FrameworkElement content)
    {
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(Caption(title.ToUpperInvariant()));
        section.Children.Add(Card(content));
        return section;
    }

    /// <summary>
    /// Each row puts the name in a stretching column and the word count in an auto-width column on
    /// the right.
    /// </summary>
    private FrameworkElement BuildList(IEnumerable<(string Name, int Words)> rows)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach ((string name, int words) in rows)
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock { Text = name, FontSize = 13, Foreground = _textPrimary });
            var count = new TextBlock { Text = $"{words:N0} words", FontSize = 13, Foreground = _textSecondary };
            Grid.SetColumn(count, 1);
            row.Children.Add(count);
            stack.Children.Add(row);
        }
        // When the sequence is empty, a placeholder caption is shown instead of an empty card.
        if (stack.Children.Count == 0)
        {
            stack.Children.Add(Caption("Nothing yet."));
        }
        return stack;
    }

    /// <summary>
    /// The card chrome shared by the figure rows and the sections.
    /// </summary>
    private Border Card(FrameworkElement child) => new()
    {
        Background = _cardBackground,
        BorderBrush = _cardStroke,
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(18, 14, 18, 14),
        Child = child,
    };

    /// <summary>
    /// Captions use the mono font in tertiary text for labels and headings.
    /// </summary>
    private TextBlock Caption(string text) => new()
    {
        Text = text,
        FontFamily = _mono,
        FontSize = 10,
        FontWeight = FontWeights.Bold,
        Foreground = _textTertiary,
    };

    private TextBlock Value(string text) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Foreground = _textPrimary,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Only exactly 1 is singular; 0 gives "0 days".
    /// </summary>
    private static string Days(int days) => days == 1 ? "1 day" : $"{days} days";

    /// <summary>For example 45 s, 12 min, 3 h 05 min.</summary>
    private static string FormatDuration(TimeSpan span) =>
        span.TotalHours >= 1 ? $"{(int)span.TotalHours} h {span.Minutes:00} min"
        : span.TotalMinutes >= 1 ? $"{(int)span.TotalMinutes} min"
        : $"{(int)span.TotalSeconds} s";
}
