/*
 * Defines five cell value kinds: text, number, currency, date and date-time.
 */
using ClosedXML.Excel;

namespace QuateVel.App.Services;

internal enum ExcelValueKind
{
    Text,
    Number,
    Currency,
    Date,
    DateTime
}
