// Stand-in for the QuestPDF layout engine (not served by any registry): the columns of a table; their widths are not drawn.
namespace QuestPDF.Fluent;

public class TableColumnsDefinitionDescriptor
{
    public void ConstantColumn(float width)
    {
    }

    public void RelativeColumn(float width = 1)
    {
    }
}
