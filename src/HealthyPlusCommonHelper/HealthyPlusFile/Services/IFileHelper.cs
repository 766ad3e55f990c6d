namespace HealthyPlusCommonHelper.HealthyPlusFile.Services
{
    public interface IFileHelper
    {
        /// <summary>
        /// A new file path under the report folder for one user's export, e.g.
        /// <c>{folder}/1/ProfitLossReport_user-1_20260101120000123.xlsx</c>; the folder is created.
        /// </summary>
        string GetReportPath(int clinicId, string clinicUserId, string reportName, string extension);
    }
}
