namespace Sylavo.UI;

/// <summary>Inserts streamed rows into an already sorted view.</summary>
internal static class SortedInsert
{
    /// <summary>
    /// Puts <paramref name="item"/> after every element that compares equal to it, so equal rows
    /// keep their arrival order, as a stable sort of the whole list would.
    /// </summary>
    public static void Insert<T>(List<T> list, T item, Comparison<T> compare)
    {
        int lo = 0, hi = list.Count;
        while (lo < hi)
        {
            int mid = lo + (hi - lo) / 2;
            if (compare(list[mid], item) <= 0) lo = mid + 1;
            else hi = mid;
        }
        list.Insert(lo, item);
    }
}
