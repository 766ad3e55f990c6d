/*
 * Manages a clinic's drug records and their units: each drug is read, inserted, edited or deleted
 * by id within one clinic. Insert, Edit and Delete each run inside one database transaction; on
 * any exception they roll back, log and return null or false instead of throwing. Edit keeps the
 * drug's unit rows in step with the model: unknown units are added, matching ones are updated, and
 * listed ids are removed. Search pages a filtered list, and SearchByTerm returns up to 20 matches
 * for a lookup box. PrintBarcode draws the drug's barcode as a PNG and writes it into a PDF file
 * whose path is returned.
 */
using AutoMapper;
using Chronicle.Services;
using ClinicModel.DrugSection;
using ClinicService.DrugSection.Helper;
using ClinicService.OperationRecordSection;
using HealthyPlusCommonHelper.HealthyPlusFile.Services;
using HealthyPlusCore.Helpers;
using HealthyPlusCore.Models;
using HealthyPlusModel;
using HealthyPlusModel.DrugSection;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using ZXing;
using HealthyPlusCore.Models.ClinicSection.ClinicConfig;
using HealthyPlusCore.Enums;
using Microsoft.Extensions.DependencyInjection;

namespace ClinicService.DrugSection
{
    public class DrugService : BaseBusinessService<Drug, DrugViewModel>, IDrugService
    {
        private readonly IDrugHelper drugHelper;
        private readonly IFileHelper fileHelper;
        public DrugService(HealthyPlusContext db,
            IExternalApiLoggingService externalLogService,
            IMapper mapper,
            IDrugHelper drugHelper,
            IErrorLoggingService errorLogger,
            IHttpContextAccessor httpContextAccessor,
            IFileHelper fileHelper) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            // IsLock goes on the inherited skipedProperty list, the same list Edit extends before
            // calling base.Edit, so the lock flag is handled apart from the ordinary field copy.
            skipedProperty.Add("IsLock");
            this.drugHelper = drugHelper;
            this.fileHelper = fileHelper;
        }

        /// <summary>
        /// Listing every drug is refused outright; callers page through Search or SearchByTerm
        /// instead.
        /// </summary>
        public override Task<List<DrugViewModel>> GetAll(int clinicId, string clinicUserId)
        {
            throw new Exception("you're not allowed to call this function");
        }

        public override async Task<DrugViewModel> GetById(int id, int clinicId, string clinicUserId = null)
        {
            try
            {
                // Matching on both clinic and id means a drug that belongs to another clinic comes
                // back as null, just like a missing one.
                Drug d = await db.Drugs
                    .Include(d => d.DrugUnit)
                    .FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DrugId == id);
                if (d == null)
                    return null;
                DrugViewModel r = Mapper.Map<DrugViewModel>(d);
                // Units are mapped on their own from the included DrugUnit rows so the returned
                // model carries the full unit list.
                r.DrugUnit = Mapper.Map<List<DrugUnitViewModel>>(d.DrugUnit);
                return r;
            }
            catch (Exception ex)
            {
                // A failure is logged and becomes null, so callers can't tell a lookup error from
                // a drug that doesn't exist.
                await LogError(ex, id);
                return null;
            }
        }

        public override async Task<DrugViewModel> Insert(DrugViewModel model, int clinicId, string clinicUserId)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                // An exception from the barcode check lands in the catch below, which rolls back
                // and returns null before anything is saved.
                await drugHelper.CheckBarcode(clinicId, model);
                Drug drug = Mapper.Map<Drug>(model);
                drug.ClinicId = clinicId;
                drug.CreatedDate = DateTime.UtcNow;
                drug.CreatedId = clinicUserId;
                drug.Code = await NextCode(clinicId);
                drug.DrugUnit = new List<DrugUnit>();
                int i = 0;
                // The unit code is fetched once and each new unit adds its position to it: with
                // nxt = 40 and three units, the codes are 40, 41 and 42.
                int nxt = await NextCode<DrugUnit>(clinicId);
                if (model.DrugUnit != null && model.DrugUnit.Count > 0)
                {
                    foreach (var item in model.DrugUnit)
                    {
                        DrugUnit du = Mapper.Map<DrugUnit>(item);
                        du.ClinicId = clinicId;
                        // drug.DrugId is not yet assigned here; because the unit is added to
                        // drug.DrugUnit, EF Core sets the foreign key when the graph is saved.
                        du.DrugId = drug.DrugId;
                        du.CreatedDate = DateTime.UtcNow;
                        du.CreatedId = clinicUserId;
                        du.Code = nxt + i;
                        drug.DrugUnit.Add(du);
                        i++;
                    }
                }
                db.Drugs.Add(drug);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                // The drug is read back after the commit so the caller gets the stored values,
                // including generated ids and the unit list.
                return await GetById(drug.DrugId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public override async Task<DrugViewModel> Edit(DrugViewModel model, int clinicId, string clinicUserId)
        {
            // This check runs before the transaction and outside the try, so anything it throws
            // reaches the caller rather than becoming a null result.
            await drugHelper.CheckBarcode(clinicId, model);
            if (model.DrugId == null)
                return null;
            var transaction = db.Database.BeginTransaction();
            try
            {
                Drug d = await db.Drugs.FirstOrDefaultAsync(s => s.DrugId == model.DrugId && s.ClinicId == clinicId);
                // A locked drug is treated like a missing one; the exception sends control to the
                // rollback and a null result.
                if (d == null || d?.IsLock == true)
                    throw new Exception("Drug not found");
                // The unit collections are kept out of the base edit and synced by hand below. The
                // names are appended to the shared field, so they stay on the list for later calls
                // on this instance.
                skipedProperty.AddRange(["DrugUnit", "DrugUnit_Delete"]);
                DrugViewModel r = await base.Edit(model, clinicId, clinicUserId);
                // A null from base.Edit is turned into an exception so the whole transaction is
                // rolled back.
                if (r == null) throw new Exception("Drug Base Edit Error");
                // i only advances when a unit is inserted, so updated units use no codes: with nxt
                // = 40 and units [existing, new, new], the new ones get 40 and 41.
                int nxt = await NextCode<DrugUnit>(clinicId);
                int i = 0;
                if (model.DrugUnit != null && model.DrugUnit.Count > 0)
                {
                    if (model.DrugId != null)
                    {
                        foreach (var item in model.DrugUnit)
                        {
                            // A unit is matched by its id within this clinic and drug; an item
                            // with no match is treated as new and inserted.
                            DrugUnit? du = await db.DrugUnits.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DrugId == r.DrugId && s.DrugUnitId == item.DrugUnitId);
                            if (du == null)
                            {
                                du = Mapper.Map<DrugUnit>(item);
                                du.ClinicId = clinicId;
                                du.DrugId = (int)model.DrugId;
                                du.CreatedDate = DateTime.UtcNow;
                                du.CreatedId = clinicUserId;
                                du.Code = nxt + i;
                                db.DrugUnits.Add(du);
                                // Each new unit is saved at once but stays inside the open
                                // transaction; its code still comes from the single nxt read
                                // above.
                                await db.SaveChangesAsync();
                                i++;
                            }
                            else
                            {
                                // The tracked row is changed in place, and the SaveChangesAsync
                                // after the delete loop writes these updates.
                                du.UnitId = item.UnitId;
                                du.Order = item.Order;
                                du.ConversionFactor = item.ConversionFactor;
                                du.SellingPrice = item.SellingPrice;
                                du.Cost = item.Cost;
                            }
                        }
                    }
                }
                if (model.DrugUnit_Delete != null && model.DrugUnit_Delete.Count > 0)
                {
                    foreach (var item in model.DrugUnit_Delete)
                    {
                        // Ids that don't belong to this drug and clinic find nothing and are
                        // skipped without error.
                        var x = await db.DrugUnits.FirstOrDefaultAsync(s => s.ClinicId == clinicId && s.DrugId == r.DrugId && s.DrugUnitId == item);
                        if (x != null)
                            db.DrugUnits.Remove(x);
                    }
                }
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                if (model.DrugId == null)
                    return null;
                return await GetById((int)model.DrugId, clinicId, clinicUserId);
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, model);
                return null;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public override async Task<bool> Delete(int id, int clinicId, string clinicUserId = null)
        {
            var transaction = db.Database.BeginTransaction();
            try
            {
                Drug data = await GetById(id, clinicId);
                // Missing or locked drugs return false with nothing removed.
                if (data == null || data.IsLock)
                    return false;
                // The drug's units are removed along with the drug, and one SaveChangesAsync
                // writes both inside the transaction.
                var du = await db.DrugUnits.Where(s => s.ClinicId == clinicId && s.DrugId == id).ToListAsync();
                db.DrugUnits.RemoveRange(du);
                db.Drugs.Remove(data);
                await db.SaveChangesAsync();
                await transaction.CommitAsync();
                return true;
            }
            catch (Exception ex)
            {
                await transaction.RollbackAsync();
                await LogError(ex, id);
                return false;
            }
            finally
            {
                transaction?.Dispose();
            }
        }

        public async Task<SearchResponseViewModel> Search(DrugSearchModel model, int clinicId, string clinicUserId)
        {
            try
            {
                // With the sister-clinic flag set, the search spans every clinic GetRelatedClinic
                // returns; otherwise it is only the caller's clinic. A non-empty ClinicList
                // narrows that set further.
                List<int> relatedClinicIds = model.ShowSisterCLinicData
                    ? await GetRelatedClinic(clinicId, clinicUserId)
                    : new List<int> { clinicId };

                var query = db.Drugs.Include(d => d.DrugCategory).Include(d => d.DrugCompany).Include(s => s.Clinic)
                    .Where(s => relatedClinicIds.Contains(s.ClinicId)
                                && (String.IsNullOrEmpty(model.DrugName) || s.Name.Contains(model.DrugName))
                                && (String.IsNullOrEmpty(model.Barcode) || ((s.Barcode != null) && s.Barcode.Contains(model.Barcode)))
                                && (model.Code == null || (model.Code == s.Code))
                                && (model.DrugCategoryId == null || s.DrugCategoryId == model.DrugCategoryId)
                                && (model.DrugCompanyId == null || s.DrugCompanyId == model.DrugCompanyId)
                                && (model.ClinicList.Count == 0 || model.ClinicList.Contains(s.ClinicId))
                    ).AsNoTracking().OrderByDescending(s => s.CreatedDate);

                SearchResponseViewModel r = new SearchResponseViewModel();

                // Total counts every match before paging, while Data holds one page of the
                // newest-first order: Skip = 20 and Take = 10 give matches 21 to 30.
                r.Total = await query.CountAsync();
                // A drug with no category or company gets an empty name and a null code for it
                // rather than failing the projection.
                r.Data = await query.Select(s => new
                {
                    s.DrugId,
                    s.Code,
                    DrugCategoryCode = s.DrugCategory == null ? (int?)null : s.DrugCategory.Code,
                    s.DrugCategoryId,
                    DrugCategory = s.DrugCategory == null ? "" : s.DrugCategory.Name,
                    DrugCompanyCode = s.DrugCompany == null ? (int?)null : s.DrugCompany.Code,
                    s.DrugCompanyId,
                    DrugCompany = s.DrugCompany == null ? "" : s.DrugCompany.Name,
                    s.Name,
                    s.Barcode,
                    s.IsActive,
                    Clinic = new
                    {
                        ClinicId = s.Clinic.ClinicId,
                        Name = s.Clinic.Name
                    }
                })
                    .Skip(model.Skip).Take(model.Take)
                    .ToListAsync();
                return r;

            }
            catch (Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        public async Task<object> SearchByTerm(string term, int clinicId, string clinicUserId)
        {
            try
            {
                // The term search always spans the related clinics, with no flag to choose.
                List<int> relatedClinicIds = await GetRelatedClinic(clinicId, clinicUserId);
                // The term is lower-cased once. Name and category are lower-cased before
                // comparing; barcode and code are compared against the lowered term as they are
                // stored. A null or empty term matches every active drug that has units.
                term = term?.ToLower();
                return await db.Drugs.Include(d => d.DrugCategory)
                    .Include(d => d.DrugUnit)!.ThenInclude(s => s.Unit)
                    .Include(s => s.Clinic)
                    .Where(s => relatedClinicIds.Contains(s.ClinicId)
                                   && s.IsActive
                                   && s.DrugUnit.Count > 0
                                   && (String.IsNullOrEmpty(term) || s.Name.ToLower().Contains(term)
                                       || (!String.IsNullOrEmpty(s.Barcode) && s.Barcode.Contains(term))
                                       || s.Code.ToString().Contains(term)
                                       || (s.DrugCategory != null && s.DrugCategory.Name.ToLower().Contains(term)))
                       ).AsNoTracking().OrderBy(s => s.Name)
                    .Select(s => drugHelper.SelectDrugDetails(s)).Take(20).ToListAsync();
            }
            catch (Exception ex)
            {
                await LogError(ex, term);
                return null;
            }
        }


        /// <summary>
        /// Returns false when the drug can't be found in this clinic or when an error is logged,
        /// and true otherwise.
        /// </summary>
        public async Task<bool> RemoveLock(int drugId, int clinicId, string? clinicUserId)
        {
            try
            {
                var tmpDrug = await GetById(drugId, clinicId);
                if (tmpDrug == null)
                    return false;
                tmpDrug.IsLock = false;
                await db.SaveChangesAsync();
                return true;
            }
            catch (Exception ex)
            {
                await LogError(ex, drugId);
                return false;
            }
        }

        public async Task<string?> PrintBarcode(int id, int clinicId, string clinicUserId)
        {
            try
            {
                Drug data = await db.Drugs.Include(x => x.DrugUnit).FirstOrDefaultAsync(s => s.DrugId == id && s.ClinicId == clinicId);
                // A drug without a barcode returns null before the clinic config is read.
                if (data == null || data.Barcode == null) return null;
                var config = await ClinicConfig<StockTransactionConfig>(clinicId, ClinicConfigTypeEnum.StockTransaction);
                // Printing needs barcodes enabled in the clinic's stock transaction config;
                // otherwise the exception is logged and null is returned.
                if (!config.EnableBarcode)
                {
                    throw new Exception("config is missing. Please contact the Manager");
                }
                // Generate barcode image bytes from the barcode string using ZXing
                byte[] imageBytes = GenerateBarcodeImageBytes(data.Barcode);

                // Create the document with the model and barcode image
                var document = new PrintBarcodeDocument(data.Name, data.Barcode, imageBytes);

                // Generate report path and save PDF
                string reportPath = fileHelper.GetReportPath(clinicId, clinicUserId, "PrintBarcodeReport", "pdf");
                // The PDF is written to the path from fileHelper, and the caller gets that path
                // rather than the bytes.
                document.GeneratePdf(reportPath);

                return reportPath;
            }
            catch (Exception exception)
            {
                await LogError(exception, id);
                return null;
            }
        }

        /// <summary>
        /// Encodes the text as a CODE_128 symbol of 300 by 100 pixels with a margin of 2, then
        /// turns the raw pixel data into PNG bytes. An encoding exception reaches PrintBarcode's
        /// catch.
        /// </summary>
        private static byte[] GenerateBarcodeImageBytes(string barcodeText)
        {
            var writer = new BarcodeWriterPixelData
            {
                Format = BarcodeFormat.CODE_128,
                Options = new ZXing.Common.EncodingOptions
                {
                    Height = 100,
                    Width = 300,
                    Margin = 2
                }
            };

            var pixelData = writer.Write(barcodeText);

            // ZXing's pixel buffer is read as RGBA, one four-byte pixel at a time, for an image of
            // the width and height the writer reports.
            using var image = Image.LoadPixelData<Rgba32>(pixelData.Pixels, pixelData.Width, pixelData.Height);

            using var ms = new System.IO.MemoryStream();
            image.Save(ms, new PngEncoder());
            // ToArray copies the PNG bytes out before the using declarations dispose the stream
            // and the image.
            return ms.ToArray();
        }
    }
}
