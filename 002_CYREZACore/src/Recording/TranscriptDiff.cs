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
        int length = a.Length, addedLength = b.Length;

        // Cell [i, j] holds the common-subsequence length of a from i and b from j; the extra row
        // and column stay zero as the empty-suffix base.
        var lengths = new int[length + 1, addedLength + 1];

        for (int i = length - 1; i >= 0; i--)
        {
            for (int j = addedLength - 1; j >= 0; j--)
                lengths[i, j] = a[i] == b[j] ? lengths[i + 1, j + 1] + 1 : Math.Max(lengths[i + 1, j], lengths[i, j + 1]);
        }

        var segments = new List<DiffSegment>();
        int indexC = 0, indexA = 0;
        while (indexC < length && indexA < addedLength)
        {
            if (a[indexC] == b[indexA])
            {
                Append(segments, DiffKind.Common, a[indexC++]);
                indexA++;
            }
            else if (lengths[indexC + 1, indexA] >= lengths[indexC, indexA + 1])
                Append(segments, DiffKind.Removed, a[indexC++]);
            else
                Append(segments, DiffKind.Added, b[indexA++]);
        }

        while (indexC < length) Append(segments, DiffKind.Removed, a[indexC++]);
        while (indexA < addedLength) Append(segments, DiffKind.Added, b[indexA++]);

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
