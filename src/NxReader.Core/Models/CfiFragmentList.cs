namespace NxReader.Core.Models;

/// <summary>
/// The ranges of a book that were seen, per chapter, kept sorted and without overlaps: where ranges with the
/// same read count meet they merge, where counts differ they split at the CFI boundaries.
/// </summary>
public sealed class CfiFragmentList
{
    /// <summary>
    /// Sorted by chapter, then by start CFI under CfiFragment.CompareStrings. Normalize merges
    /// touching runs only when their counts are equal, and never splits overlapping input with
    /// differing counts.
    /// </summary>
    private readonly List<CfiFragment> _fragments = new();

    public CfiFragmentList(IEnumerable<CfiFragment>? fragments)
    {
        if (fragments is not null)
            _fragments.AddRange(fragments);
        Normalize();
    }

    public IReadOnlyList<CfiFragment> GetFragments() => _fragments;

    /// <summary>Marks a range as seen, keeping the read counts of what it covers.</summary>
    public void AddFragment(string startCfi, string endCfi, int chapterIndex) => Add(startCfi, endCfi, chapterIndex, 0);

    /// <summary>Marks a range as read: as <see cref="AddFragment"/>, and raises the read count of all it covers.</summary>
    public void AddReadRange(string startCfi, string endCfi, int chapterIndex) => Add(startCfi, endCfi, chapterIndex, 1);

    /// <summary>The highest read count of the fragments overlapping the range; 0 when none does.</summary>
    public int GetMaxReadCount(string startCfi, string endCfi)
    {
        // A reversed range is swapped rather than treated as empty.
        Order(ref startCfi, ref endCfi);
        // Every chapter is searched. The comparisons are strict, so a fragment that only touches
        // an end of the range is not counted.
        return _fragments
            .Where(f => Compare(f.StartCfi, endCfi) < 0 && Compare(f.EndCfi, startCfi) > 0)
            .Select(f => f.ReadCount)
            .DefaultIfEmpty(0)
            .Max();
    }

    /// <summary>Whether a fragment of the chapter covers <paramref name="cfi"/> (a page counts as read when its start is covered).</summary>
    public bool IsRead(int chapterIndex, string cfi)
        => _fragments.Any(f => f.ChapterIndex == chapterIndex && Compare(f.StartCfi, cfi) <= 0 && Compare(f.EndCfi, cfi) >= 0);

    public void ClearAll() => _fragments.Clear();

    public void ClearRange(string startCfi, string endCfi)
    {
        Order(ref startCfi, ref endCfi);
        Cut(startCfi, endCfi);
    }

    /// <summary>
    /// ClearBefore, ClearAfter and ClearRange cut across every chapter, not one.
    /// </summary>
    public void ClearBefore(string cfi) => Cut(null, cfi);

    public void ClearAfter(string cfi) => Cut(cfi, null);

    /// <summary>
    /// Relies on Normalize order, since cursor walks the chapter's fragments from left to right.
    /// Example: with [b,d) at count 1, AddReadRange(a,e) gives [a,b) 1, [b,d) 2 and [d,e) 1.
    /// AddFragment gives [a,b) 0, [b,d) 1 and [d,e) 0.
    /// </summary>
    private void Add(string startCfi, string endCfi, int chapterIndex, int increment)
    {
        Order(ref startCfi, ref endCfi);
        var result = _fragments.Where(f => f.ChapterIndex != chapterIndex).ToList();
        var cursor = startCfi;
        var covered = false;
        foreach (var f in _fragments.Where(f => f.ChapterIndex == chapterIndex))
        {
            // A fragment that only touches the range is kept whole, with its count.
            if (Compare(f.EndCfi, startCfi) <= 0 || Compare(f.StartCfi, endCfi) >= 0)
            {
                result.Add(f);
                continue;
            }

            var overlapStart = Compare(f.StartCfi, startCfi) > 0 ? f.StartCfi : startCfi;
            var overlapEnd = Compare(f.EndCfi, endCfi) < 0 ? f.EndCfi : endCfi;
            if (Compare(f.StartCfi, startCfi) < 0)
                result.Add(f with { EndCfi = startCfi });
            // Fills any gap between the previous overlap and this fragment with the bare
            // increment.
            if (Compare(cursor, overlapStart) < 0)
                result.Add(new CfiFragment(chapterIndex, cursor, overlapStart, increment));
            result.Add(new CfiFragment(chapterIndex, overlapStart, overlapEnd, f.ReadCount + increment));
            if (Compare(f.EndCfi, endCfi) > 0)
                result.Add(f with { StartCfi = endCfi });
            cursor = overlapEnd;
            covered = true;
        }

        if (!covered || Compare(cursor, endCfi) < 0)
            result.Add(new CfiFragment(chapterIndex, cursor, endCfi, increment));

        _fragments.Clear();
        _fragments.AddRange(result);
        // Merges the new pieces back into equal-count neighbours.
        Normalize();
    }

    /// <summary>Removes what lies between <paramref name="from"/> and <paramref name="to"/> (open ends when null).</summary>
    private void Cut(string? from, string? to)
    {
        var result = new List<CfiFragment>();
        foreach (var f in _fragments)
        {
            var before = from is not null && Compare(f.StartCfi, from) < 0;
            var after = to is not null && Compare(f.EndCfi, to) > 0;
            // Fragments wholly outside the cut are kept and fragments wholly inside are dropped. A
            // fragment that straddles an end keeps only its outer parts.
            if ((from is not null && Compare(f.EndCfi, from) <= 0) || (to is not null && Compare(f.StartCfi, to) >= 0))
            {
                result.Add(f);
                continue;
            }

            if (before)
                result.Add(f with { EndCfi = from! });
            if (after)
                result.Add(f with { StartCfi = to! });
        }

        // No Normalize is needed here, because the pieces are emitted in the same order as their
        // sources.
        _fragments.Clear();
        _fragments.AddRange(result);
    }

    private void Normalize()
    {
        var sorted = _fragments
            .OrderBy(f => f.ChapterIndex)
            .ThenBy(f => f.StartCfi, Comparer<string>.Create(Compare))
            .ToList();
        _fragments.Clear();
        foreach (var f in sorted)
        {
            var last = _fragments.Count > 0 ? _fragments[^1] : null;
            if (last is not null && last.ChapterIndex == f.ChapterIndex && last.ReadCount == f.ReadCount
                && Compare(last.EndCfi, f.StartCfi) >= 0)
            {
                if (Compare(f.EndCfi, last.EndCfi) > 0)
                    _fragments[^1] = last with { EndCfi = f.EndCfi };
                continue;
            }

            _fragments.Add(f);
        }
    }

    private static void Order(ref string startCfi, ref string endCfi)
    {
        if (Compare(startCfi, endCfi) > 0)
            (startCfi, endCfi) = (endCfi, startCfi);
    }

    private static int Compare(string a, string b) => CfiFragment.CompareStrings(a, b);
}
