using System.Text.Json;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class DesktopSessionSummaryResultOutboxService
{
    private readonly string _root;

    public DesktopSessionSummaryResultOutboxService(string? rootOverride = null)
    {
        _root = string.IsNullOrWhiteSpace(rootOverride)
            ? PortableStoragePaths.OutboxDir
            : rootOverride;
    }

    public IReadOnlyList<StoredDesktopSessionSummaryResult> LoadResults()
    {
        Directory.CreateDirectory(_root);

        return Directory.EnumerateFiles(_root, "*.pssummary")
            .Select(TryLoad)
            .Where(x => x is not null)
            .Cast<StoredDesktopSessionSummaryResult>()
            .OrderBy(x => x.Result.CompletedAtUtcMs)
            .ToList();
    }

    public StoredDesktopSessionSummaryResult Save(DesktopSessionSummaryResult result)
    {
        Directory.CreateDirectory(_root);

        var safeFileId = PortableStoragePaths.ComputeSafeOpaqueFileId($"{result.RequestId}|{result.SessionNoteId}");
        var fileName = $"{result.CompletedAtUtcMs}_{safeFileId}.pssummary";
        var filePath = PortableStoragePaths.ResolveSafeChildPath(_root, fileName);

        var json = JsonSerializer.Serialize(result, new JsonSerializerOptions { WriteIndented = true });
        var encrypted = PortableStoragePaths.ProtectBytes(System.Text.Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(filePath, encrypted);

        return new StoredDesktopSessionSummaryResult(filePath, result);
    }

    public void Delete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // best effort
        }
    }

    public void DeleteByRequestIds(IEnumerable<string> requestIds)
    {
        var ids = requestIds.Where(id => !string.IsNullOrWhiteSpace(id))
                            .ToHashSet(StringComparer.Ordinal);
        if (ids.Count == 0)
        {
            return;
        }

        foreach (var item in LoadResults())
        {
            if (ids.Contains(item.Result.RequestId))
            {
                Delete(item.FilePath);
            }
        }
    }

    private StoredDesktopSessionSummaryResult? TryLoad(string path)
    {
        try
        {
            var encrypted = File.ReadAllBytes(path);
            var plain = PortableStoragePaths.UnprotectBytes(encrypted);
            var result = JsonSerializer.Deserialize<DesktopSessionSummaryResult>(plain);
            return result is null ? null : new StoredDesktopSessionSummaryResult(path, result);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class StoredDesktopSessionSummaryResult
{
    public StoredDesktopSessionSummaryResult(string filePath, DesktopSessionSummaryResult result)
    {
        FilePath = filePath;
        Result = result;
    }

    public string FilePath { get; }
    public DesktopSessionSummaryResult Result { get; }
}
