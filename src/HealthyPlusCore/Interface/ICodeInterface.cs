namespace HealthyPlusCore.Interface
{
    /// <summary>
    /// A view model that carries the per-clinic code of its entity.
    /// </summary>
    public interface ICodeInterface
    {
        int? Code { get; set; }
    }
}
