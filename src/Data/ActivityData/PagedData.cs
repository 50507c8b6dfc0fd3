/*
 * Carries one page of results: each item pairs a value with a percentage, next to totals for
 * clicks and items.
 */
using System.Collections.Generic;

namespace ZentaRel.RenmeTo.Data.ActivityData
{
    public class PagedData<T>
    {
        public long TotalClicks { get; set; }
        public long TotalItems { get; set; }
        public IEnumerable<PagedDataItem<T>> Items { get; set; }
    }

    public class PagedDataItem<T>
    {
        public double Percentage { get; set; }
        public T ClickData { get; set; }
    }
}
