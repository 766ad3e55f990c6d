namespace HealthyPlusCore.Models
{
    /// <summary>
    /// One page of search results and the number of rows that match in all.
    /// </summary>
    public class SearchResponseViewModel
    {
        public int Total { get; set; }
        public object? Data { get; set; }
        /// <summary>Totals over every matching row, where a search gives them.</summary>
        public object? SearchTotal { get; set; }
    }
}
