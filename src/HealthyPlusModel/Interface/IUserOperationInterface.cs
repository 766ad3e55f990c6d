/*
 * Adds the optional user id and time of a record's last change.
 */
namespace HealthyPlusModel.Interface
{
    public interface IUserOperationInterface : IUserCreatedInterface
    {
        string? ModifiedId { get; set; }
        DateTime? ModifiedDate { get; set; }
    }
}
