/*
 * Turns a Supplier entity into an anonymous object that holds its identity and contact fields and
 * a short summary of its company. SupplierHelper keeps no state of its own, and the constructor
 * only passes its dependencies to BaseService.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel;
using ClinicService.SupplierSection;
using ClinicService.SupplierSection.Helper;
using HealthyPlusModel;
using HealthyPlusModel.SupplierSection;
using Microsoft.AspNetCore.Http;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.EntityFrameworkCore;
namespace ClinicService.SupplierSection.Helper
{
    public class SupplierHelper : BaseService, ISupplierHelper
    {
        #region Constructor
        public SupplierHelper(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
        #endregion

        #region Public Function
        /// <summary>
        /// The supplier must not be null, because reading its first property would throw a
        /// NullReferenceException.
        /// </summary>
        public object SelectSupplier(Supplier supplier)
        {
            // SupplierCompany comes out null whenever the entity's navigation is null, so callers
            // must check it before reading Code, Name or SupplierCompanyId.
            return new
            {
                SupplierId = supplier.SupplierId,
                SupplierCompanyId = supplier.SupplierCompanyId,
                supplier.Code,
                supplier.Name,
                supplier.Mobile,
                supplier.Email,
                supplier.Position,
                SupplierCompany = supplier.SupplierCompany == null ? null :
                new
                {
                    supplier.SupplierCompany.Code,
                    supplier.SupplierCompany.Name,
                    supplier.SupplierCompany.SupplierCompanyId
                }
            };
        }
        #endregion
    }
}
