/*
 * Resolution input for one daily log: a reason id, optional notes, and acceptance without a photo.
 */
namespace ClinicModel.DeviceSection
{
    public class ResolveVarianceModel
    {
        public int DeviceDailyLogId { get; set; }
        /// <summary>A <c>DeviceDailyLogResolutionReasonEnum</c> value.</summary>
        public int ResolutionReasonId { get; set; }
        public string? ResolutionNotes { get; set; }
        public bool AcceptWithoutPhoto { get; set; }
    }
}
