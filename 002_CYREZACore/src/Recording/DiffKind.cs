namespace CYREZA.Core.Recording;

public enum DiffKind
{
    /// <summary>
    /// Segment labels for a two-transcript comparison: in both, only in the old, only in the new.
    /// </summary>
    Common,
    Removed,
    Added,
}
