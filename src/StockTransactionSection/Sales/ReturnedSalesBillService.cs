/*
 * Manages a clinic's returned sales bills. It can search them, load one together with its original
 * sales bill and the other returns made against that bill, create, edit and delete returns, and
 * check whether a sales bill can still be returned. Insert, Edit and Delete each open a database
 * transaction, sync company money transactions through the helper before committing, and roll back
 * on any exception caught inside. Insert and Edit validate against the original bill and the
 * clinic's return-days config, recompute Total as the sum of Count × ItemPrice, and reload the
 * result through GetById. Errors caught in the try blocks are logged with LogError and returned as
 * null or false.
 */
using AutoMapper;
using ClinicModel.StockTransactionSection.Sales;
using ClinicService.StockTransactionSection.Helper;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Helpers;
using  HealthyPlusCore.Models;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusModel;
using HealthyPlusModel.StockTransactionSection.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using ClinicService.PatientSection.Lookup;

namespace ClinicService.StockTransactionSection.Sales
{
    public class ReturnedSalesBillService : BaseBusinessService<ReturnedSalesBill, ReturnedSalesBillViewModel>, IReturnedSalesBillService
    {
        ISalesBillHelper _salesBillHelper;
        ICompanyMoneyTransactionSyncHelper _companyMoneyTransactionSyncHelper;
		public ReturnedSalesBillService(HealthyPlusContext db, Chronicle.Services.IExternalApiLoggingService externalLogService, IMapper mapper, ISalesBillHelper salesBillHelper, ICompanyMoneyTransactionSyncHelper companyMoneyTransactionSyncHelper, Chronicle.Services.IErrorLoggingService errorLogger, IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
		{
			_salesBillHelper = salesBillHelper;
			_companyMoneyTransactionSyncHelper = companyMoneyTransactionSyncHelper;
		}
		/// <summary>
		/// Listing every return is blocked here, so callers go through Search, which is scoped to
		/// the clinic and paged.
		/// </summary>
		public override Task<List<ReturnedSalesBillViewModel>> GetAll(int clinicId, string clinicUserId)
		{
			throw new Exception("you're not allowed to call this function");
		}
		public async Task<SearchResponseViewModel> Search(ReturnedSalesBillSearchModel model, int clinicId, string clinicUserId)
		{
			try
			{
				// Both bounds go through ChangeTime, with 0,0,0,0 for the start and 23,59,59 for
				// the end, before the range filter below compares them with ReleaseDate.
				model.DateFrom = model.DateFrom.ChangeTime(0, 0, 0, 0);
				model.DateTo = model.DateTo.ChangeTime(23, 59, 59);
				// Each filter is skipped when its search field is null or empty. Notes must match
				// exactly once spaces are removed and both sides are lowercased, so "Paid Cash"
				// matches "paidcash". Results are ordered by Code, highest first.
				var query = db.ReturnedSalesBills
						.Include(s => s.SalesBill).ThenInclude(s => s.Patient)
						.Where(s =>
						s.ClinicId == clinicId &&
						(string.IsNullOrEmpty(model.Notes) || s.Notes.Replace(" ", "").ToLower() == model.Notes.Replace(" ", "").ToLower()) &&
						(model.PatientId == null || s.SalesBill.PatientId == model.PatientId) &&
						(model.Code == null || s.Code == model.Code) &&
						(model.DateFrom == null || s.ReleaseDate >= model.DateFrom) &&
						(model.DateTo == null || s.ReleaseDate <= model.DateTo)
						).AsNoTracking().OrderByDescending(s => s.Code);

				var ret = new SearchResponseViewModel();

				// The count runs on the filtered query before paging, so Total is the full number
				// of matches while Data holds at most Take rows after skipping Skip.
				ret.Total = await query.CountAsync();

				ret.Data = await query.Select(s => new
				{
					s.ReturnedSalesBillId,
					s.Notes,
					s.Code,
					s.ReleaseDate,
					s.Total,
					SalesBill = new 
					{
						s.SalesBill.SalesBillId,
						s.SalesBill.Code,
						s.SalesBill.ReleaseDate,
						s.SalesBill.PatientId,
						PatientCode = s.SalesBill.Patient.Code,
						PatientName = s.SalesBill.Patient.FullName,
					}
				})
				.Skip(model.Skip)
				.Take(model.Take)
	            .ToListAsync();
				return ret;
			}
			catch (Exception e)
			{
				// The search model is logged and null is returned, so callers must handle null
				// rather than an empty response.
				await LogError(e, model);
				return null;
			}
		}
		public async Task<object> GetById(int id, int clinicId, string clinicUserId)
		{
			try
			{
				// Items of both the original bill and the return are shaped by
				// _salesBillHelper.SelectSalesBillItem, so each returned item carries the same
				// layout as the sold item it points to.
				var returned = await db.ReturnedSalesBills
						.Where(s =>
						s.ClinicId == clinicId && s.ReturnedSalesBillId == id)
						.Include(s => s.SalesBill).ThenInclude(s => s.Patient)
						.Include(s => s.SalesBill).ThenInclude(s => s.Doctor)
						.Include(s => s.SalesBill).ThenInclude(s => s.SalesBillItem).ThenInclude(s => s.Drug)
						.Include(s => s.SalesBill).ThenInclude(s => s.SalesBillItem).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit)
						.Include(s => s.ReturnedSalesBillItem).ThenInclude(s => s.SalesBillItem).ThenInclude(s => s.Drug)
						.Include(s => s.ReturnedSalesBillItem).ThenInclude(s => s.SalesBillItem).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit)
						.Include(s => s.ReturnedSalesBillItem).ThenInclude(s => s.SalesBillItem)
						.Include(s => s.SalesBill).ThenInclude(s => s.SalesBillItem).ThenInclude(s => s.ReturnedSalesBillItem)
						.Select(s => new
						{
							s.ReturnedSalesBillId,
							s.Code,
							s.SalesBillId,
							s.ReleaseDate,
							s.Notes,
							s.Total,
							SalesBill = new
							{
								s.SalesBillId,
								s.SalesBill.Code,
								s.SalesBill.ReleaseDate,
								s.SalesBill.Notes,
								s.SalesBill.Total,
								s.SalesBill.IsPaid,
								Patient = s.SalesBill.Patient.FullName,
								PatientId = s.SalesBill.Patient.PatientId,
								Doctor = s.SalesBill.Doctor == null ? null : s.SalesBill.Doctor.Name,
								SalesBillItem = s.SalesBill.SalesBillItem.Select(m => _salesBillHelper.SelectSalesBillItem(m))
							},
							ReturnedSalesBillItem = s.ReturnedSalesBillItem.Select(m => new 
							{
								m.ReturnedSalesBillItemId,
								m.Code,
								m.SalesBillItemId,
								m.Count,
								m.ItemPrice,
								m.Notes,
								SalesBillItem = _salesBillHelper.SelectSalesBillItem(m.SalesBillItem)
							})
						})
						.FirstOrDefaultAsync();
				// An unknown id, or an id from another clinic, gives null before the sibling query
				// runs.
				if (returned == null)
				{
					return null;
				}
				// Lists the other returns made against the same sales bill, leaving this one out.
				// For example, if bill 7 has returns 10, 11 and 12, GetById(11) returns 10 and 12
				// as return1.
				var ret1 = await db.ReturnedSalesBills
						.Include(s => s.SalesBill)
						.Where(s =>
							s.SalesBill.SalesBillId == returned.SalesBillId &&
							s.ClinicId == clinicId &&
							s.ReturnedSalesBillId != id)
						.Select(s => new
						{
							s.ReturnedSalesBillId,
							s.Code,
							s.SalesBillId,
							s.ReleaseDate,
							s.Notes,
							s.Total,
						})
						.ToListAsync();

				return new
				{
					returned,
					return1 = ret1
				};
			}
			catch (Exception e)
			{
				await LogError(e, id);
				return null;
			}
		}

		public async Task<object> Insert(ReturnedSalesBillViewModel model, int clinicId, string clinicUserId)
		{
			// With an empty item list the method returns null without opening a transaction.
			if (model.ReturnedSalesBillItem.Count == 0)
			{
				return null;

			}
			var transaction = db.Database.BeginTransaction();
			try
			{
				// Validation throws on failure. The catch below rolls back and returns null.
				await ReturnedSalesBillValidation(model, clinicId);
				var bill = Mapper.Map<ReturnedSalesBill>(model);
				bill = await Set4C(bill, clinicId, clinicUserId);

				bill.ReturnedSalesBillItem = new List<ReturnedSalesBillItem>();

				int index = 0;
				// Item codes run consecutively from NextCode: if it returns 40 and three items are
				// posted, they get codes 40, 41 and 42.
				var nxt = await NextCode<ReturnedSalesBillItem>(clinicId);

				foreach (var item in model.ReturnedSalesBillItem)
				{
					// The model's ReturnedSalesBillId is passed so that returns already saved
					// under that id are left out of the remaining-quantity check.
					await ReturnedSalesBillItemValidation(item.Count, item.SalesBillItemId, model.ReturnedSalesBillId);

					var record = Mapper.Map<ReturnedSalesBillItem>(item);
					record.ClinicId = clinicId;
					record.ReturnedSalesBillId = bill.ReturnedSalesBillId;
					record.CreatedDate = DateTime.UtcNow;
					record.CreatedId = clinicUserId;
					record.Code = nxt + index;
					// Setting the navigation links the item to the bill, so EF fills in the
					// foreign key when both are saved together.
					record.ReturnedSalesBill = bill;
					bill.ReturnedSalesBillItem.Add(record);
					index++;
				}

				// Total comes from the posted items: for example, 2 × 15.5 + 1 × 4 gives 35.
				bill.Total = model.ReturnedSalesBillItem.Select(item => 
				{
					return item.Count * item.ItemPrice;
				}).Sum();

				await db.ReturnedSalesBills.AddAsync(bill);

				await db.SaveChangesAsync();

				// This check runs inside the open transaction, so a missing sales bill throws and
				// rolls back the bill that was just saved.
				if (await db.SalesBills.FirstOrDefaultAsync(s => s.SalesBillId == model.SalesBillId && s.ClinicId == clinicId) == null)
					throw new Exception("Salesbill Not Found");
				// The sync runs before the commit, so a failure there is caught and the return is
				// rolled back.
				await _companyMoneyTransactionSyncHelper.SyncFromReturnedSalesBillAsync(bill, clinicId, clinicUserId);
				await transaction.CommitAsync();

				// The caller gets the GetById shape, not the saved entity.
				return await GetById(bill.ReturnedSalesBillId, clinicId, clinicUserId);

			}
			catch (Exception e)
			{
				await transaction.RollbackAsync();
				await LogError(e, model);
				return null;
			}
			finally
			{
				if (transaction != null)
					transaction.Dispose();
			}
		}
		public async Task<object> Edit(ReturnedSalesBillViewModel model, int clinicId, string clinicUserId)
		{
			// Edit needs an existing id and at least one item. Otherwise it returns null.
			if (
				model.ReturnedSalesBillId == null ||
				model.ReturnedSalesBillItem == null || model.ReturnedSalesBillItem.Count == 0)
			{
				return null;

			}
			// This lookup sits outside the try block, so a missing bill throws to the caller
			// instead of returning null.
			var data = await db.ReturnedSalesBills
					.Include(s => s.ReturnedSalesBillItem).ThenInclude(s => s.SalesBillItem)
					.Include(s => s.SalesBill)
					.Where(s => s.ClinicId == clinicId && s.ReturnedSalesBillId == model.ReturnedSalesBillId)

					.FirstOrDefaultAsync() ?? throw new Exception("Returned Sales Bill Invoice Not Found");
			var transaction = db.Database.BeginTransaction();
			try
			{
				await ReturnedSalesBillValidation(model, clinicId);
				// The item collections are added to skipedProperty before base.Edit runs, and the
				// loops below handle the items instead.
				skipedProperty.AddRange(new List<string> { "ReturnedSalesBillItem", "ReturnedSalesBillItem_Delete" });
				var bill = await base.Edit(model, clinicId, clinicUserId);
				if (bill == null || bill.ReturnedSalesBillId == null)
				{
					throw new Exception("Base Edit Failed Returned Sales Bill");
				}
				foreach (var item in model.ReturnedSalesBillItem)
				{
					await ReturnedSalesBillItemValidation(item.Count, item.SalesBillItemId, model.ReturnedSalesBillId);

					// Posted items are matched by ReturnedSalesBillItemId within this bill. When
					// there is no match, the item is inserted as a new row. When there is a match,
					// only Count, Notes and ItemPrice are overwritten.
					var record = await db.ReturnedSalesBillItems
						.Where(s => s.ClinicId == clinicId && s.ReturnedSalesBillId == data.ReturnedSalesBillId && s.ReturnedSalesBillItemId == item.ReturnedSalesBillItemId)
						.FirstOrDefaultAsync();

					if (record == null)
					{
						record = Mapper.Map<ReturnedSalesBillItem>(item);
						record.ReturnedSalesBillId = data.ReturnedSalesBillId;
						record = await Set4C(record, clinicId, clinicUserId);
						await db.ReturnedSalesBillItems.AddAsync(record);
						await db.SaveChangesAsync();
					}
					else
					{
						record.Count = item.Count;
						record.Notes = item.Notes;
						record.ItemPrice = item.ItemPrice;
						record = BaseCommonHelper.Set2M(record, clinicUserId);
						await db.SaveChangesAsync();
					}

				}
				// A delete id is removed only if it belongs to this bill and clinic. Ids that are
				// not found are ignored.
				if (model.ReturnedSalesBillItem_Delete != null && model.ReturnedSalesBillItem_Delete.Count > 0)
				{
					foreach (var item in model.ReturnedSalesBillItem_Delete)
					{
						var record = await db.ReturnedSalesBillItems
							.Where(s => s.ClinicId == clinicId && s.ReturnedSalesBillId == data.ReturnedSalesBillId && s.ReturnedSalesBillItemId == item)
							.FirstOrDefaultAsync();
						if (record != null)
						{
							db.ReturnedSalesBillItems.Remove(record);
						}
					}
				}
				// Total is summed only from the posted items, so the request must list every item
				// that is kept, including unchanged ones.
				data.Total = model.ReturnedSalesBillItem.Select(item =>
				{
					return item.Count * item.ItemPrice;
				}).Sum();
				
					// One save writes the pending removals and the new Total before the sync and
					// the commit.
					await db.SaveChangesAsync();
				await _companyMoneyTransactionSyncHelper.SyncFromReturnedSalesBillAsync(data, clinicId, clinicUserId);
				await transaction.CommitAsync();

				return await GetById(data.ReturnedSalesBillId, clinicId, clinicUserId);
				 
			}
			catch (Exception e)
			{
				await transaction.RollbackAsync();
				await LogError(e, model);
				return null;
			}
			finally
			{
				if (transaction != null)
					transaction.Dispose();
			}
		}
		public override async Task<bool> Delete(int id, int clinicId, string clinicUserId)
		{
			var transaction = db.Database.BeginTransaction();
			try
			{
				var data = await db.ReturnedSalesBills
					.Include(s => s.ReturnedSalesBillItem).ThenInclude(s => s.SalesBillItem)
					.Include(s => s.SalesBill)
					.Where(s => s.ClinicId == clinicId && s.ReturnedSalesBillId == id)
					.FirstOrDefaultAsync() ?? throw new Exception("Returned Sales Bill Invoice Not Found");

				 
					// The items and the bill are removed in the same SaveChanges, within the
					// transaction.
					db.ReturnedSalesBillItems.RemoveRange(data.ReturnedSalesBillItem);
				// Money transactions tied to this return are removed before the save, and a
				// failure there rolls everything back.
				await _companyMoneyTransactionSyncHelper.RemoveForReturnedSalesBillAsync(id, clinicId);
				db.ReturnedSalesBills.Remove(data);
				await db.SaveChangesAsync();

				await transaction.CommitAsync();


				return true;

			}
			catch (Exception e)
			{
				await transaction.RollbackAsync();
				await LogError(e, id);
				// Any failure, including a bill that is not found, returns false.
				return false;
			}
			finally
			{
				if (transaction != null)
					transaction.Dispose();
			}
		}
		/// <summary>
		/// Finds the sales bill by its Code within the given clinic and branch. It returns the bill
		/// with its items, plus the returns already made against it, as long as the return window
		/// is still open.
		/// </summary>
		public async Task<object> CheckReturnedSalesBill(int salesBillCode, int clinicBranchId, int clinicId, string clinicUserId)
		{
			try
			{
				var returned = await db.SalesBills
					.Include(s => s.Patient)
					.Include(s => s.Doctor)
					.Include(s => s.SalesBillItem).ThenInclude(s => s.Drug).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit)
					.Include(s => s.SalesBillItem).ThenInclude(s => s.DrugUnit).ThenInclude(s => s.Unit)
					.Include(s => s.SalesBillItem).ThenInclude(s => s.ReturnedSalesBillItem)
					.Where(s => s.Code == salesBillCode && s.ClinicId == clinicId && s.ClinicBranchId == clinicBranchId)
					.Select(s => new
					{
						s.SalesBillId,
						s.Code,
						s.ReleaseDate,
						s.Notes,
						s.Total,
						s.IsPaid,
						Patient = s.Patient.FullName,
						Doctor = s.Doctor == null ? null : s.Doctor.Name,
						SalesBillItem = s.SalesBillItem.Select(m => _salesBillHelper.SelectSalesBillItem(m))
					}).FirstOrDefaultAsync();

				if (returned == null)
				{
					throw new Exception("SalesBill Not Found");
				}
				var ret = await ClinicConfig<StockTransactionConfig>(clinicId, HealthyPlusCore.Enums.ClinicConfigTypeEnum.StockTransaction);
				if (ret.DaysAllowedReturns == null)
				{
					throw new Exception("Number of days allowed for returns is not set");
				}
				var daysAllowed = ret.DaysAllowedReturns;

				// The deadline is the release date plus the configured number of days. For
				// example, a bill released 1 Mar 10:00 with 14 days allowed can be returned until
				// 15 Mar 10:00, compared against UtcNow.
				var returnDeadline = returned.ReleaseDate.AddDays((double)daysAllowed);

				if (DateTime.UtcNow > returnDeadline)
				{
					throw new Exception("Number of days allowed for returns is finished");
				}
				// History matches on the sales bill Code and the clinic only, without the branch
				// filter used above.
				var history = await db.ReturnedSalesBills
					.Include(s => s.SalesBill)
					.Where(s =>
						s.SalesBill.Code == salesBillCode &&
						s.ClinicId == clinicId).Select(s => new
						{
							s.ReturnedSalesBillId,
							s.Code,
							s.SalesBillId,
							s.ReleaseDate,
							s.Notes,
							s.Total,
						})
					.ToListAsync();

				return new
				{
					history,
					returned
				};

			}
			catch (Exception e)
			{

				// Not found, a missing config and an expired window all end here and return null.
				await LogError(e, salesBillCode);
				return null;
			}
		}

		/// <summary>
		/// Throws when the sales bill is missing from this clinic, when a posted item is not on
		/// that bill, when the return-days config is unset, when the return is dated before the
		/// sale, or when the deadline has passed.
		/// </summary>
		private async Task ReturnedSalesBillValidation(ReturnedSalesBillViewModel model, int clinicId)
		{
			var salesBill = await db.SalesBills
					.Include(s => s.SalesBillItem)
					.FirstOrDefaultAsync(s => s.SalesBillId == model.SalesBillId && s.ClinicId == clinicId)
					?? throw new Exception("It is not possible ... sales bill not found");

			// Every posted item must reference a SalesBillItemId that exists on this sales bill.
			if (model.ReturnedSalesBillItem != null &&
				model.ReturnedSalesBillItem.Any(item => !salesBill.SalesBillItem.Any(m => m.SalesBillItemId == item.SalesBillItemId)))
			{
				throw new Exception("It is not possible to return an item that is not on the sales bill");
			}

			var clinicconfig = await ClinicConfig<StockTransactionConfig>(clinicId, HealthyPlusCore.Enums.ClinicConfigTypeEnum.StockTransaction);

			if (clinicconfig.DaysAllowedReturns == null)
			{
				throw new Exception("Number of days allowed for returns is not set");
			}
			var returnDeadline = salesBill.ReleaseDate.AddDays((double)clinicconfig.DaysAllowedReturns);

			// Both date failures share one message.
			if (salesBill.ReleaseDate > model.ReleaseDate || DateTime.UtcNow > returnDeadline)
			{
				throw new Exception("Date of Returned Cannot be Smaller Than Sales || Number of days allowed for returns is finished");
			}
		}
		
		/// <summary>
		/// Throws when the requested count is more than is left to return for the sold item.
		/// </summary>
		private async Task ReturnedSalesBillItemValidation(float count, int salesBillItemId, int? returnedSalesBillId)
		{
			List<SalesBillItem> billItem = await db.SalesBillItems.Where(s => s.SalesBillItemId == salesBillItemId).ToListAsync();
			// Returns saved under returnedSalesBillId are excluded, so an edited bill's own
			// earlier quantities do not count against it.
			List<ReturnedSalesBillItem> returned = await db.ReturnedSalesBillItems.Where(s => s.SalesBillItemId == salesBillItemId && s.ReturnedSalesBillId != returnedSalesBillId).ToListAsync();

			// The remaining quantity is the sold count minus the counts on other returns. For
			// example, with 10 sold and other returns of 3 and 2, up to 5 may be returned, so a
			// count of 6 throws. An item id that matches no row also throws.
			if (billItem == null || billItem.Count == 0 ||
				count > billItem.Sum(s => s.Count) - returned.Sum(s => s.Count))
			{
				throw new Exception("It is not possible to return an item that is not on the sales bill");
			}
			return;
		}

	}
}
