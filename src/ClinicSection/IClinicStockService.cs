/*
 * Declares a lookup of the stocks open to a clinic user.
 */
namespace ClinicService.ClinicSection
{
    public interface IClinicStockService : IBaseService
    {
        Task<object> GetUserStocks(int clinicId, string clinicUserId);
    }
}
