using System.Collections.Generic;

namespace Elnolix.PostboxServer.Models
{
    /// <summary>
    /// Paginated output response returns metadata perfect for UI grids
    /// </summary>
    public class PaginatorOutputModel<T> where T: class
    {
        /// <summary>
        /// Total items in the result set. If CurrentPage is greater than TotalPagesCount then the resulting page will have 0 records.
        /// </summary>
        public int TotalItemsCount { get; set; }

        /// <summary>
        /// The total number of pages returned by the search. This is calculated from the ItemsPerPage and the totalRecords. If negative a badrequest error will be returned
        /// </summary>
        public int TotalPagesCount { get; set; }

        /// <summary>
        /// The number of items to be returned per page. If negative DefaultPageSize will be returned
        /// </summary>
        public int ItemsPerPage { get; set; }

        /// <summary>
        /// The current page viewed. If null 1 will be returned. If negative a badrequest error will be returned
        /// Page cannot be greater than TotalPagesCount of 0 records will be returned.
        /// </summary>
        public int CurrentPage { get; set; }

        /// <summary>
        /// The records returned. NULL if no records could be found on the specified page
        /// </summary>
        public List<T> Items { get; set; }
    }
}
