namespace HealthyPlusCore.Models
{
    /// <summary>
    /// A typed-ahead term and how many suggestions to return.
    /// </summary>
    public class SuggestSearchModel
    {
        public string? Term { get; set; }
        public int Take { get; set; }
    }
}
