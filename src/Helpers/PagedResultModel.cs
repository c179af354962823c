/*
 * One page of a result: its items plus the page number, page size, page count and total item
 * count.
 */
using System.Collections.Generic;

namespace VELTADEX.Maintenance.API.Helpers
{
    public class PagedResultModel<T>
    {
        public List<T> Items { get; set; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int PageCount { get; set; }
        public int TotalItems { get; set; }
    }
}
