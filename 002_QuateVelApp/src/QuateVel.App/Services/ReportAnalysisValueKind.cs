/*
 * Separates plain numbers from currency amounts, with Number as the default zero value.
 */
using QuateVel.App.Services;

namespace QuateVel.App.Services;

internal enum ReportAnalysisValueKind
{
    Number,
    Currency
}
