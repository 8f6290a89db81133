/*
 * Turns a ClosedXML workbook into bytes by saving it to an in-memory stream.
 */
using ClosedXML.Excel;

namespace MeldaLix.Infrastructure.Services;

public static class XLWorkbookExtensions
{
    public static byte[] ToByteArray(this XLWorkbook workbook)
    {
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }
}
