/*
 * One device's log for a day, with opening and closing readings, either of which may be null.
 */
using HealthyPlusCore.Interface;

namespace ClinicModel.DeviceSection
{
    public class DeviceDailyLogViewModel : ICodeInterface
    {
        public int DeviceDailyLogId { get; set; }
        public int? Code { get; set; }
        public int DeviceId { get; set; }
        public DateTime LogDate { get; set; }
        public long? OpeningReading { get; set; }
        public long? ClosingReading { get; set; }
    }
}
