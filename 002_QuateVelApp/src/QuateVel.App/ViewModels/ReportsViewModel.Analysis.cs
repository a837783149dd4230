using QuateVel.App.Services;
using QuateVel.Core.Logic;
using QuateVel.Core.Models;
using QuateVel.Data.Repositories;

namespace QuateVel.App.Services;

internal enum ReportAnalysisValueKind
{
    Number,
    Currency
}
