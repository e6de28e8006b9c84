namespace CYREZA.Core.Recording;

public enum DiffKind
{
    /// <summary>Words present in both texts, unchanged.</summary>
    Common,

    /// <summary>Words present only in the original, dropped by the edit.</summary>
    Removed,

    /// <summary>Words present only in the edited text.</summary>
    Added
}

/// <summary>A run of consecutive words that all share the same <see cref="Kind"/>.</summary>
public readonly record struct DiffSegment(DiffKind Kind, string Text);

/// <summary>
/// Word-level diff between two transcripts, built on a longest-common-subsequence pass.
/// </summary>
public static class TranscriptDiff
{
    /// <summary>Produces word runs describing how <paramref name="refined"/> differs from <paramref name="original"/>.</summary>
    public static IReadOnlyList<DiffSegment> Compute(string original, string refined)
    {
        var a = Tokenize(original);
        var b = Tokenize(refined);
        int originalCount = a.Length, refinedCount = b.Length;

        // Cell [i, j] holds the common-subsequence length of a from i and b from j; the extra row
        // and column stay zero as the empty-suffix base.
        var lengths = new int[originalCount + 1, refinedCount + 1];

        for (int i = originalCount - 1; i >= 0; i--)
        {
            for (int j = refinedCount - 1; j >= 0; j--)
                lengths[i, j] = a[i] == b[j] ? lengths[i + 1, j + 1] + 1 : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
        }

        var segments = new List<DiffSegment>();
        int originalIndex = 0, refinedIndex = 0;
        while (originalIndex < originalCount && refinedIndex < refinedCount)
        {
            if (a[originalIndex] == b[refinedIndex])
            {
                Append(segments, DiffKind.Common, a[originalIndex++]);
                refinedIndex++;
            }
            else if (lengths[originalIndex + 1, refinedIndex] >= lengths[originalIndex, refinedIndex + 1])
                Append(segments, DiffKind.Removed, a[originalIndex++]);
            else
                Append(segments, DiffKind.Added, b[refinedIndex++]);
        }

        while (originalIndex < originalCount) Append(segments, DiffKind.Removed, a[originalIndex++]);
        while (refinedIndex < refinedCount) Append(segments, DiffKind.Added, b[refinedIndex++]);

        return segments;
    }

    /// <summary>How many separate edited spans the given segments contain.</summary>
    public static int CountEdits(IReadOnlyList<DiffSegment> segments)
    {
        int count = 0;
        bool inEdit = false;
        foreach (var segment in segments)
        {
            if (segment.Kind != DiffKind.Common)
            {
                // Only the first non-common segment after common text starts a new edit, so a
                // removal followed directly by an addition counts as one edit.
                if (!inEdit) count++;
                inEdit = true;
            }
            else inEdit = false;
        }
        return count;
    }

    private static void Append(List<DiffSegment> segments, DiffKind kind, string word)
    {
        if (segments.Count > 0 && segments[^1].Kind == kind)
            segments[^1] = new DiffSegment(kind, segments[^1].Text + " " + word);
        else
            segments.Add(new DiffSegment(kind, word));
    }

    /// <summary>
    /// Splits on single spaces only, so tabs and newlines stay inside words; an empty or blank text
    /// yields no words and an empty diff.
    /// </summary>
    private static string[] Tokenize(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
}
