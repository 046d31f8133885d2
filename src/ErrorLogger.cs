using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;

namespace DorveLia_DataAccess.ErrorLogging;

/// <summary>
/// Appends each error to the text file named by "ErrorLogging:FilePath" (logs/errors.log when the
/// setting is missing). A failed write is not caught and reaches the caller.
/// </summary>
public class ErrorLogger : IErrorLogger
{
    private readonly string _filePath;

    public ErrorLogger(IConfiguration configuration)
    {
        _filePath = configuration["ErrorLogging:FilePath"] ?? Path.Combine("logs", "errors.log");
    }

    public async Task LogErrorAsync(Exception ex, string source, string additionalInfo)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(_filePath));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var entry = $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC] {source}{Environment.NewLine}" +
                    $"{additionalInfo}{Environment.NewLine}" +
                    $"{ex.GetType().FullName}: {ex.Message}{Environment.NewLine}" +
                    $"{ex.StackTrace}{Environment.NewLine}{Environment.NewLine}";
        await File.AppendAllTextAsync(_filePath, entry);
    }
}
