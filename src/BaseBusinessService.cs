using AutoMapper;
using Chronicle.Services;
using ClinicModel;
using ClinicService.ClinicUserSection;
using ClinicService.Security;
using HealthyPlusCommonHelper;
using HealthyPlusCore.Interface;
using HealthyPlusModel;
using HealthyPlusModel.Interface;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using HealthyPlusCore.Enums;

namespace ClinicService
{
    /// <summary>
    /// Base class for all business services.
    /// </summary>
    /// <typeparam name="T1">Type of the entity.</typeparam>
    /// <typeparam name="T2">Type of the DTO.</typeparam>
    public class BaseBusinessService<T1, T2> : BaseService, IBaseBusinessService<T1, T2>
        where T1 : class, IClinicInterface, IUserOperationInterface
        where T2 : class, ICodeInterface
    {
        private readonly DbSet<T1> dbSet;

        /// <summary>
        /// Gets the name of the primary key.
        /// </summary>
        public readonly string pk;

        /// <summary>
        /// Gets the name of the table.
        /// </summary>
        public readonly string TableName;

        /// <summary>
        /// Gets the skipped property.
        /// </summary>
        public List<string> skipedProperty;

        /// <summary>
        /// Initializes a new instance of the <see cref="BaseBusinessService{T1,T2}"/> class.
        /// </summary>
        /// <param name="db">DB Context</param> 
        /// <param name="externalLogService">The external log service.</param>
        /// <param name="mapper">The mapper.</param>
        /// <param name="errorLogger">The error logger.</param>
        /// <param name="httpContextAccessor">The HTTP context accessor.</param>
        public BaseBusinessService(HealthyPlusModel.HealthyPlusContext db, IExternalApiLoggingService externalLogService, AutoMapper.IMapper mapper, Chronicle.Services.IErrorLoggingService errorLogger, Microsoft.AspNetCore.Http.IHttpContextAccessor httpContextAccessor) : base(db, externalLogService, mapper, errorLogger, httpContextAccessor)
        {
            dbSet = db.Set<T1>();
            TableName = typeof(T1).Name;
            // The key name follows the pattern "<entity type name>Id", for example Patient gives
            // PatientId. Both T1 and T2 must have a property with that exact name, or
            // BuildCondition and GetPKValue fail at runtime.
            pk = TableName + "Id";
            skipedProperty = new List<string>
            {
                nameof(IClinicInterface.ClinicId) ,
                nameof(IUserCreatedInterface.CreatedDate ) ,
                nameof(IUserCreatedInterface.CreatedId) ,
                pk
            };
        }

        /// <summary>
        /// Builds the condition.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        /// <returns>The condition.</returns>
        private static Expression<Func<T1, bool>> BuildCondition(string name, object value)
        {
            var parameter = Expression.Parameter(typeof(T1), "x");
            // Expression.Property throws when T1 has no property with this name. Expression.Equal
            // also needs the constant to have the same type as the property, so an int key must
            // match the int value passed in.
            var left = Expression.Property(parameter, name);
            var right = Expression.Constant(value);
            return Expression.Lambda<Func<T1, bool>>(Expression.Equal(left, right), parameter);
        }

        /// <summary>
        /// Builds the PK condition.        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <returns>The expression.</returns>
        private Expression<Func<T1, bool>> BuildPKCondition(int id)
        {
            return BuildCondition(pk, id);
        }
        /// <summary>
        /// Gets the PK value.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <returns>The value.</returns>
        /// <exception cref="System.Exception">Gets thrown when PK value is not found.</exception>
        private int GetPKValue(T2 model)
        {
            int value;
            // The key is read through reflection and parsed from its string form. A missing
            // property or a null value fails to parse, and the method throws instead of returning
            // 0.
            bool canConvert = int.TryParse(GetPropertyValue(model, pk)?.ToString(), out value);

            if (canConvert)
            {
                return value;
            }
            throw new System.Exception("Error in Get PK Value");
        }

        /// <summary>
        /// Gets the property value.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="name">The name.</param>
        /// <returns>The value.</returns>
        private static object? GetPropertyValue(T2 model, string name)
        {
            return model.GetType()?.GetProperty(name)?.GetValue(model);
        }

        /// <summary>Returns the next code for this clinic (current maximum plus one).</summary>
        public async Task<int> NextCode(int clientId)
        {
            // The maximum is taken as int? so that a clinic with no rows gives null and not an
            // exception. For example, no rows gives code 1, and existing codes 1, 2 and 7 give
            // code 8.
            var current = await dbSet
                .Where(x => x.ClinicId == clientId)
                .MaxAsync(x => (int?)x.Code);
            return (current ?? 0) + 1;
        }

        /// <summary>Override to allow code edits.</summary>
        public virtual bool EnableCodeEdit(int clinicId) => false;

        /// <summary>
        /// Gets the by identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <returns>The result of the operation.</returns>
        public async Task<T1?> GetById(int id, int clinicId)
        {
            // The lookup uses the primary key only, and the clinic is compared after loading. A
            // record in another clinic is therefore reported the same way as a record that does
            // not exist.
            var data = await dbSet.FirstOrDefaultAsync(BuildPKCondition(id));
            if (data == null || data.ClinicId != clinicId)
            {
                return null;
            }
            return data;
        }

        /// <summary>
        /// Gets all.
        /// </summary>
        /// <param name="clinicId">The client identifier.</param>
        /// <param name="clinicUserId">The clinicUserId identifier.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<List<T2>> GetAll(int clinicId, string clinicUserId)
        {
            try
            {
                var query = dbSet
                    .Where(s => s.ClinicId == clinicId);

                // Only the newest 500 records by creation date are returned, without change
                // tracking, because the results are read-only.
                var estmedTotal = query.OrderByDescending(s => s.CreatedDate)
                    .Take(500)
                    .AsNoTracking();   // لأسرع read فقط

                var data = await estmedTotal.ToListAsync();

                return Mapper.Map<List<T2>>(data);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and turned into a null, false or default result, so callers
                // never see the exception itself.
                await LogError(ex, null);
                return null;
            }
        }

        /// <summary>
        /// Gets the by identifier.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <param name="clinicUserId">The clinicUserId identifier.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<T2?> GetById(int id, int clinicId, string clinicUserId)
        {
            try
            {
                var data = await GetById(id, clinicId);
                if (data == null)
                {
                    return null;
                }

                return Mapper.Map<T2>(data);
            }
            catch (System.Exception ex)
            {
                await LogError(ex, id);
                return null;
            }
        }

        /// <summary>
        /// Gets the by code.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<T2?> GetByCode(int code, int clinicId)
        {
            try
            {
                // Code and clinic are matched together because codes are numbered per clinic, and
                // the same code can appear in several clinics.
                var data = await dbSet.FirstOrDefaultAsync(s => s.Code == code && s.ClinicId == clinicId);
                if (data == null)
                {
                    return default;
                }
                return Mapper.Map<T2>(data);
            }
            catch (System.Exception ex)
            {
                await LogError(ex, code);
                return default;
            }
        }

        /// <summary>
        /// Inserts the specified model.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <param name="clinicUserId">The clinicUserId identifier.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<T2?> Insert(T2 model, int clinicId, string clinicUserId)
        {
            try
            {
                var data = Mapper.Map<T1>(model);
                // A code supplied by the caller is used only when a subclass enables code edits
                // and the model carries a value. Otherwise the next per-clinic code is used.
                int newCode = (EnableCodeEdit(clinicId) && model.Code.HasValue)
                    ? model.Code.Value
                    : await NextCode(clinicId);
                data.Code = newCode;

                // ClinicId and the creation audit fields are set after mapping, so any values sent
                // in the DTO for them are replaced.
                data.ClinicId = clinicId;
                data.CreatedId = clinicUserId;
                data.CreatedDate = DateTime.UtcNow;
                // Only entities derived from BaseMultiUserTable record the creator type, and
                // records created here are marked as made by a clinic user.
                if (data is BaseMultiUserTable baseModel)
                {
                    baseModel.CreatedByType = UserTypeEnum.ClinicUser;
                }

                await dbSet.AddAsync(data);
                // The generated key and any values set by the database are on the entity after
                // saving, so the returned DTO reflects the stored row.
                await db.SaveChangesAsync();

                var result = Mapper.Map<T2>(data);
                return result;
            }
            catch (System.Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Edits the specified model.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <param name="clinicUserId">The clinicUserId identifier.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<T2?> Edit(T2 model, int clinicId, string clinicUserId)
        {
            try
            {
                // The record is loaded through GetById with the caller's clinic, so an id that
                // belongs to another clinic gives null and nothing is changed.
                var data = await FoundValidation(model, clinicId);

                if (data == null)
                {
                    return null;
                }

                // PBAC Check - use the registry-based permission check
                var clinicUserService = _httpContextAccessor.HttpContext?.RequestServices.GetService<ClinicUserSection.IClinicUserService>();
                // The edit permission check runs only when an IClinicUserService can be resolved
                // from the current request. With no HttpContext or no registered service, the edit
                // goes ahead without it.
                if (clinicUserService != null && !await EditPermissionRegistry.CanEditEntityAsync(clinicUserService, clinicUserId, clinicId, data))
                {
                    return null;
                }

                data.ModifiedId = clinicUserId;
                data.ModifiedDate = DateTime.UtcNow;

                // Once Code is added to the skip list, the value sent by the caller is not copied
                // onto the tracked entity, so the stored code stays as it was.
                if (!EnableCodeEdit(clinicId))
                    skipedProperty.Add(nameof(IClinicInterface.Code));

                // Validate required model properties
                if (model.Code == null)
                {
                    return null;
                }

                // Update properties
                foreach (var property in model.GetType().GetProperties())
                {
                    string name = property.Name;
                    // ClinicId, CreatedDate, CreatedId and the primary key are never copied from
                    // the model. This keeps the record in the caller's clinic and keeps its
                    // creation audit and identity fixed.
                    if (skipedProperty.Contains(name))
                    {
                        continue;
                    }


                    // Values are read by property name from the DTO and written to the entity
                    // property with the same name. A name that exists only on the DTO finds no
                    // target and is passed over without an error.
                    object? value = model.GetType()?.GetProperty(name)?.GetValue(model);
                    data.GetType()?.GetProperty(name)?.SetValue(data, value);
                }

                await db.SaveChangesAsync();
                var result = Mapper.Map<T2>(data);

                return result;
            }
            catch (System.Exception ex)
            {
                await LogError(ex, model);
                return null;
            }
        }

        /// <summary>
        /// Deletes the specified id.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <param name="clinicUserId">The clinicUserId identifier.</param>
        /// <returns>The result of the operation.</returns>
        public virtual async Task<bool> Delete(int id, int clinicId, string clinicUserId)
        {
            try
            {
                var data = await GetById(id, clinicId);

                if (data == null)
                {
                    return false;
                }

                // Delete goes through the clinic-scoped GetById, so it returns false both for a
                // missing id and for an id owned by another clinic.
                dbSet.Remove(data);
                await db.SaveChangesAsync();
                return true;
            }
            catch (System.Exception ex)
            {
                await LogError(ex, id);
                return false;
            }
        }

        /// <summary>
        /// Founds the validation.
        /// </summary>
        /// <param name="model">The model.</param>
        /// <param name="clinicId">The client identifier.</param>
        /// <returns>The result of the operation.</returns>
        public async Task<T1?> FoundValidation(T2 model, int clinicId)
        {
            // GetPKValue throws when the model has no parseable key. Edit's catch block then logs
            // this and returns null.
            int id = GetPKValue(model);

            var data = await GetById(id, clinicId);

            return data;
        }

        /// <summary>
        /// The clinic's records that match the filter, each shaped by the selector, read without
        /// tracking. The clinicUserId is not used.
        /// </summary>
        public async Task<List<TResult>> GetAll<TResult>(int clinicId, string? clinicUserId, Expression<Func<T1, bool>> filter, Expression<Func<T1, TResult>> selector)
        {
            return await dbSet
                .Where(s => s.ClinicId == clinicId)
                .Where(filter)
                .AsNoTracking()
                .Select(selector)
                .ToListAsync();
        }
    }
}
