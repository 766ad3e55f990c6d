/*
 * Lists the rooms of one clinic that a given clinic user is linked to, reading the user-room link
 * table through the database context inherited from BaseService.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Chronicle.Services;
using ClinicModel.ClinicSection;
using HealthyPlusCommonHelper;
using Microsoft.EntityFrameworkCore;
using HealthyPlusModel;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ClinicService.ClinicSection
{
    public class ClinicRoomService : BaseService, IClinicRoomService
    {
        public ClinicRoomService(HealthyPlusContext db, IExternalApiLoggingService externalLogService, IMapper mapper
            , IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) :
            base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
        }
        /// <summary>
        /// Returns a list of anonymous objects typed as object, holding ClinicRoomId, Code, Name
        /// and ClinicBranchId. An unknown user or clinic gives an empty list.
        /// </summary>
        public async Task<object> GetUserRooms(int clinicId, string clinicUserId)
        {
            var roomData = await db.ClinicUserClinicRooms
                .Include(s => s.ClinicRoom)
                .Where(s => s.ClinicRoom.ClinicId == clinicId &&
                s.ClinicUserId == clinicUserId && s.IsDeleted == false)
                .Select(s => new
                {
                    s.ClinicRoomId,
                    s.ClinicRoom.Code,
                    s.ClinicRoom.Name,
                    s.ClinicRoom.ClinicBranchId
                }).ToListAsync();
            return roomData;
        }
    }
}
