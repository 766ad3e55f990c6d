using HealthyPlusCore.Enums;
using HealthyPlusCore.Enums.Table;

namespace HealthyPlusModel.DeviceSection
{
    /// <summary>
    /// A photo of a counter reading: only where the caller stored the file and its metadata.
    /// </summary>
    public class DeviceDailyLogAttachment : BasicClinicUserTable
    {
        public int DeviceDailyLogAttachmentId { get; set; }
        public int DeviceDailyLogId { get; set; }
        public DeviceDailyLogReadingTypeEnum ReadingTypeId { get; set; }
        public string? Path { get; set; }
        public string? BackupPath { get; set; }
        public FileStorageProviderEnum FileStorageProviderId { get; set; }
        public string Name { get; set; } = "";
        public long FileSize { get; set; }
    }
}
