/*
 * Totals returned by the sender's rating stats call: how many ratings there are and their mean.
 */
namespace HealthyPlusPost.SMMControl
{
    public class RatingStatsResult
    {
        public int Total { get; set; }
        public double Average { get; set; }
    }
}
