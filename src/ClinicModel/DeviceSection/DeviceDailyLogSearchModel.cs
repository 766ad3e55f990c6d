/*
 * Optional device, status and date filters, with Skip and Take paging, for daily log searches.
 */
namespace ClinicModel.DeviceSection
{
    public class DeviceDailyLogSearchModel
    {
        public int? DeviceId { get; set; }
        public int? StatusId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
