/*
 * Declares unit CRUD scoped to a clinic.
 */
using ClinicModel.ClinicUserSection;
using ClinicModel.DrugSection;
using HealthyPlusCore.Enums.Table;
using HealthyPlusModel.DrugSection;

namespace ClinicService.DrugSection
{
    public interface IUnitService : IBaseBusinessService<Unit, UnitViewModel>
    {
        /// <summary>
        /// Same parameters as the inherited GetAll but returns object, so it hides that member.
        /// </summary>
        Task<object> GetAll(int clinicId, string clinicUserId);
    }
}
