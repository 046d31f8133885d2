using System;
using System.Threading.Tasks;

namespace DorveLia_DataAccess.ErrorLogging;

/// <summary>
/// Records a failure with where it happened and what was being done.
/// </summary>
public interface IErrorLogger
{
    Task LogErrorAsync(Exception ex, string source, string additionalInfo);
}
