namespace HealthyPlusPost.SMMControl
{
    /// <summary>
    /// One rating a patient gave in reply to a WhatsApp sender.
    /// </summary>
    public class RatingItemResult
    {
        public string? InstanceId { get; set; }
        public string? Mobile { get; set; }
        public int Rating { get; set; }
        public string? Comment { get; set; }
        public DateTime CreatedAtUtc { get; set; }
    }
}
