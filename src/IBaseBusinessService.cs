/*
 * Declares the generic per-clinic CRUD contract, with T2 as the model passed in and returned, and
 * a separate contract that lists system lookups with no clinic scope.
 */
namespace ClinicService
{
    public interface IBaseBusinessService<T1, T2> : IBaseService
    {
        Task<int> NextCode(int clientId);
        Task<List<T2>> GetAll(int clinicId, string clinicUserId);
        Task<T2> GetById(int id, int clinicId, string clinicUserId);
        /// <summary>
        /// Lookup by code takes no clinic user id, unlike lookup by id.
        /// </summary>
        Task<T2> GetByCode(int code, int clinicId);
        Task<T2> Insert(T2 model, int clinicId, string clinicUserId);
        Task<T2> Edit(T2 model, int clinicId, string clinicUserId);
        /// <summary>
        /// Delete reports its outcome as a bool rather than returning the model.
        /// </summary>
        Task<bool> Delete(int id, int clinicId, string clinicUserId);
    }

    public interface IBaseSystemLookupService<T1, T2>
    {
        /// <summary>
        /// Takes no clinic or user argument.
        /// </summary>
        Task<List<T2>> GetAll();
    }
}
