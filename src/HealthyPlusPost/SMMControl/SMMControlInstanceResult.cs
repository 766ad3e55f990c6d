/*
 * Holds the id of an instance returned by SMMControlApiClient.CreateInstanceAsync; it is an empty
 * string until set.
 */
namespace HealthyPlusPost.SMMControl
{
    public class SMMControlInstanceResult
    {
        public string InstanceId { get; set; } = "";
    }
}
