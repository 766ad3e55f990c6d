/*
 * Guards a clinic user's access to stocks, branches, rooms and lockers. Each Get method loads the
 * ids linked to the user from the database context. Each Check method loads that list once, then
 * throws a plain Exception with a fixed message as soon as a requested id is absent, so callers
 * must await the check before using the resource. The class also picks a default branch, reads a
 * branch's UTC offset and collects related clinic ids, and other services inherit it for the
 * context and mapper.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel;
using HealthyPlusCommonHelper;
using HealthyPlusModel;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ClinicService
{
    public partial class BaseService : BaseCommonHelper, IBaseService
    {
        /// <summary>
        /// Hands the shared dependencies to BaseCommonHelper and also stores them on this instance;
        /// Mapper is kept here so derived services, such as the lookup services, can map entities
        /// to view models.
        /// </summary>
        public BaseService(HealthyPlusContext context, IExternalApiLoggingService externalLogService, IMapper mapper, IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(context, externalLogService, errorLogger, httpContextAccessor)
        {
            this.externalLogService = externalLogService;
            this.errorLogger = errorLogger;
            this.httpContextAccessor = httpContextAccessor;
            Mapper = mapper;
        }

        /// <summary>
        /// Unlike the branch and room queries, this has no IsDeleted filter, so every link row for
        /// the user counts toward access.
        /// </summary>
        public async Task<List<int>> GetClinicUserStocks(string clinicUserId)
        {
            return await db.ClinicUserClinicStocks
                .Where(s => s.ClinicUserId == clinicUserId)
                .Select(s => s.ClinicStockId)
                .ToListAsync();
        }

        public async Task CheckClinicUserClinicStock(int clinicStockId, string clinicUserId)
        {
            var clinicUserClinicStockList=await GetClinicUserStocks(clinicUserId);
            // IndexOf returns -1 when the id is absent; a user with no stock links fails for every
            // id.
            if (clinicUserClinicStockList.IndexOf(clinicStockId) == -1)
            {
                throw new Exception("Attempting to gain access to information from a stock over which he has no control");
            }
        }

        public async Task CheckClinicUserClinicStock(List<int> clinicStockList, string clinicUserId)
        {
            var clinicUserClinicStockList = await GetClinicUserStocks(clinicUserId);
            // Stops at the first id the user lacks, so ids after it are not checked; an empty
            // request list passes, though the query still runs.
            for (int i = 0; i < clinicStockList.Count; i++)
            {
                if (clinicUserClinicStockList.IndexOf(clinicStockList[i]) == -1)
                {
                    throw new Exception("Attempting to gain access to information from a stock over which he has no control");
                }
            }
        }

        /// <summary>
        /// Soft-deleted branch links (IsDeleted true) are excluded, so a removed assignment no
        /// longer grants access or becomes the default branch.
        /// </summary>
        public async Task<List<int>> GetClinicUserBranches(string clinicUserId)
        {
            return await db.ClinicUserClinicBranchs
                .Where(s => s.ClinicUserId == clinicUserId && s.IsDeleted == false)
                .Select(s => s.ClinicBranchId)
                .ToListAsync();
        }

        public async Task CheckClinicUserClinicBranch(int clinicBranchId, string clinicUserId)
        {
            var clinicUserClinicBranchList = await GetClinicUserBranches(clinicUserId);
            if (clinicUserClinicBranchList.IndexOf(clinicBranchId) == -1)
            {
                throw new Exception("Attempting to gain access to information from a branch over which he has no control");
            }
        }

        public async Task CheckClinicUserClinicBranch(List<int> clinicBranchList, string clinicUserId)
        {
            var clinicUserClinicBranchList = await GetClinicUserBranches(clinicUserId);
            for (int i = 0; i < clinicBranchList.Count; i++)
            {
                if (clinicUserClinicBranchList.IndexOf(clinicBranchList[i]) == -1)
                {
                    throw new Exception("Attempting to gain access to information from a branch over which he has no control");
                }
            }
        }

        /// <summary>
        /// Picks the user's default branch as the first linked, non-deleted branch id; with no
        /// OrderBy, the first id is whichever row the query returns first, so links to branches 7
        /// and 4 may give either.
        /// </summary>
        public async Task<int> ResolveDefaultClinicBranchId(string clinicUserId)
        {
            var clinicUserClinicBranchList = await GetClinicUserBranches(clinicUserId);
            // A user with no active branch links has no default, so this throws instead of
            // returning 0.
            if (clinicUserClinicBranchList == null || clinicUserClinicBranchList.Count == 0)
            {
                throw new Exception("Clinic branch is required");
            }

            return clinicUserClinicBranchList[0];
        }

        /// <summary>
        /// Filters out soft-deleted room links in the same way as the branch query.
        /// </summary>
        public async Task<List<int>> GetClinicUserRooms(string clinicUserId)
        {
            return await db.ClinicUserClinicRooms
                .Where(s => s.ClinicUserId == clinicUserId && s.IsDeleted == false)
                .Select(s => s.ClinicRoomId)
                .ToListAsync();
        }

        public async Task CheckClinicUserClinicRoom(int clinicRoomId, string clinicUserId)
        {
            var clinicUserClinicRoomList = await GetClinicUserRooms(clinicUserId);
            if (clinicUserClinicRoomList.IndexOf(clinicRoomId) == -1)
            {
                throw new Exception("Attempting to gain access to information from a room over which he has no control");
            }
        }

        public async Task CheckClinicUserClinicRoom(List<int> clinicRoomList, string clinicUserId)
        {
            var clinicUserClinicRoomList = await GetClinicUserRooms(clinicUserId);
            for (int i = 0; i < clinicRoomList.Count; i++)
            {
                if (clinicUserClinicRoomList.IndexOf(clinicRoomList[i]) == -1)
                {
                    throw new Exception("Attempting to gain access to information from a room over which he has no control");
                }
            }
        }

        /// <summary>
        /// Locker links, like stock links, are read without an IsDeleted filter.
        /// </summary>
        public async Task<List<int>> GetClinicUserLockers(string clinicUserId)
        {
            return await db.ClinicUserClinicLockers
                .Where(s => s.ClinicUserId == clinicUserId)
                .Select(s => s.ClinicLockerId)
                .ToListAsync();
        }

        public async Task CheckClinicUserClinicLocker(List<int> clinicLockerList, string clinicUserId)
        {
            var clinicUserClinicLockerList = await GetClinicUserLockers(clinicUserId);
            for (int i = 0; i < clinicLockerList.Count; i++)
            {
                if (clinicUserClinicLockerList.IndexOf(clinicLockerList[i]) == -1)
                {
                    throw new Exception("Attempting to gain access to information from a locker over which he has no control");
                }
            }
        }

        public async Task<string> GetUtcOffsetByClinicBranch(int clinicBranchId)
        {
            // A branch that is missing or soft-deleted is treated as an error and throws;
            // otherwise UtcOffset is returned as the stored string, with no parsing.
            var clinic = await db.ClinicBranches.Where(cb => cb.ClinicBranchId == clinicBranchId && cb.IsDeleted == false).FirstOrDefaultAsync();
            if (clinic == null)
            {
                throw new Exception($"Clinic branch with ID {clinicBranchId} should not exist.");
            }

            return clinic.UtcOffset;
        }
        /// <summary>
        /// Returns the user's active related clinics plus clinicId itself; a row counts only when
        /// IsDeleted is false and DeletedDate is null.
        /// </summary>
        public async Task<List<int>> GetRelatedClinic(int clinicId, string clinicUserId)
        {
            var clinicIds = await db.ClinicUserRelatedClinics
                .Where(c => c.ClinicUserId == clinicUserId 
                        && c.IsDeleted == false 
                        && c.DeletedDate == null)
                .Select(c => c.ClinicId)
                .ToListAsync();

            // Adding clinicId and then taking Distinct keeps it in the result exactly once:
            // related ids [3, 5] with clinicId 5 become [3, 5, 5], then [3, 5].
            clinicIds.Add(clinicId);

            return clinicIds.Distinct().ToList();
        }
    }
}
