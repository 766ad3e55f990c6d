using System.Security.Cryptography;
using Chronicle.Services;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;

namespace HealthyPlusCommonHelper.PatientSection
{
    public class PatientCommonHelper : BaseCommonHelper, IPatientCommonHelper
    {
        // No 0/O or 1/l/I, which read alike on paper.
        private const string PasswordChars = "abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public PatientCommonHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
            : base(db, externalLogService, errorLogger, httpContextAccessor)
        {
        }

        public string GenerateTempPassword(int length)
        {
            return RandomNumberGenerator.GetString(PasswordChars, length);
        }
    }
}
