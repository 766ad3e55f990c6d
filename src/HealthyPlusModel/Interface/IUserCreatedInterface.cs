/*
 * Contract for records that keep their creator's user id and creation time.
 */
namespace HealthyPlusModel.Interface
{
    public interface IUserCreatedInterface
    {
        string CreatedId { get; set; }
        DateTime CreatedDate { get; set; }
    }
}
