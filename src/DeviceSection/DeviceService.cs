/*
 * Exposes Device records through the shared BaseBusinessService, with DeviceViewModel as the view
 * type; the class adds no members, so all of its behavior comes from the base class.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicService.Setup;
using HealthyPlusCore.Models.DeviceSection;
using HealthyPlusModel;
using HealthyPlusModel.DeviceSection;
using Microsoft.AspNetCore.Http;

namespace ClinicService.DeviceSection;

public class DeviceService : BaseBusinessService<Device, DeviceViewModel>, IDeviceService
{
    public DeviceService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper,
        IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor)
        : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
    {
    }
}
