/*
 * Builds a unique file path for one user's report export under the configured report folder, with
 * one subfolder per clinic.
 */
using Microsoft.Extensions.Options;

namespace HealthyPlusCommonHelper.HealthyPlusFile.Services
{
    public class FileHelper : IFileHelper
    {
        private readonly FileSettings settings;

        public FileHelper(IOptions<FileSettings> settings)
        {
            this.settings = settings.Value;
        }

        public string GetReportPath(int clinicId, string clinicUserId, string reportName, string extension)
        {
            var folder = Path.Combine(settings.ReportFolder, clinicId.ToString());
            // Creating the clinic folder here means callers can write to the returned path
            // straight away.
            Directory.CreateDirectory(folder);
            // Keeps only letters, digits, '-' and '_' of the user id, so "a/b c" becomes "abc" and
            // the name cannot leave the folder.
            var safeUser = string.Concat(clinicUserId.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'));
            return Path.Combine(folder, $"{reportName}_{safeUser}_{DateTime.UtcNow:yyyyMMddHHmmssfff}.{extension}");
        }
    }
}
