namespace System;

// The index and range types that string slices such as s[..n] compile to; net48 lacks them.
readonly struct Index(int value, bool fromEnd = false)
{
    public int Value => value;
    public bool IsFromEnd => fromEnd;
    public static Index Start => new(0);
    public static Index End => new(0, true);
    public int GetOffset(int length) => fromEnd ? length - value : value;
    public static implicit operator Index(int value) => new(value);
}

readonly struct Range(Index start, Index end)
{
    public Index Start => start;
    public Index End => end;
    public static Range All => new(Index.Start, Index.End);
    public static Range StartAt(Index start) => new(start, Index.End);
    public static Range EndAt(Index end) => new(Index.Start, end);
}
