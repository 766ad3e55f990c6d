namespace HealthyPlusCommonHelper
{
    /// <summary>
    /// Marks the classes that work on the clinic database through BaseCommonHelper.
    /// </summary>
    public interface IBaseCommonHelper
    {
    }
}
