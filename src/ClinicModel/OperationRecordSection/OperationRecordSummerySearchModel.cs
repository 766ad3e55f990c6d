/*
 * Declares an empty search model that carries no filters or data.
 */
namespace ClinicModel.OperationRecordSection
{
    public class OperationRecordSummerySearchModel
    {
    }
}
