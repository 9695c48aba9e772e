using System.IO;
using System.Text;
using System.Text.Json;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class DesktopGenerationInboxService
{
    private readonly string _root;

    public DesktopGenerationInboxService(string? rootOverride = null)
    {
        _root = string.IsNullOrWhiteSpace(rootOverride)
            ? PortableStoragePaths.InboxDir
            : rootOverride;
    }

    public IReadOnlyList<StoredDesktopGenerationJob> LoadJobs()
    {
        Directory.CreateDirectory(_root);
        return Directory.EnumerateFiles(_root, "*.psjob")
            .Select(LoadJob)
            .Where(job => job is not null)
            .Cast<StoredDesktopGenerationJob>()
            .OrderByDescending(job => job.CreatedAtUtcMs)
            .ToList();
    }

    public StoredDesktopGenerationJob SaveJob(DesktopGenerationJob job)
    {
        Directory.CreateDirectory(_root);

        var safeIdHash = PortableStoragePaths.ComputeSafeOpaqueFileId(job.RequestId);
        var fileName = $"{job.CreatedAtUtcMs}_{safeIdHash}.psjob";
        var filePath = PortableStoragePaths.ResolveSafeChildPath(_root, fileName);

        var json = JsonSerializer.Serialize(job, new JsonSerializerOptions { WriteIndented = true });
        var protectedBytes = PortableStoragePaths.ProtectBytes(Encoding.UTF8.GetBytes(json));
        File.WriteAllBytes(filePath, protectedBytes);
        return new StoredDesktopGenerationJob(filePath, job);
    }

    public IReadOnlyList<StoredDesktopGenerationJob> ReplaceJobs(IEnumerable<DesktopGenerationJob> jobs)
    {
        Directory.CreateDirectory(_root);

        var requestedJobs = jobs
            .Where(job => !string.IsNullOrWhiteSpace(job.RequestId))
            .GroupBy(job => job.RequestId, StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToList();

        var requestedIds = requestedJobs
            .Select(job => job.RequestId)
            .ToHashSet(StringComparer.Ordinal);

        var existingJobs = LoadJobs()
            .ToLookup(job => job.RequestId, StringComparer.Ordinal);

        foreach (var existing in existingJobs.SelectMany(group => group).Where(job => !requestedIds.Contains(job.RequestId)))
        {
            TryDelete(existing.FilePath);
        }

        var saved = new List<StoredDesktopGenerationJob>(requestedJobs.Count);
        foreach (var job in requestedJobs)
        {
            var item = SaveJob(job);
            saved.Add(item);
            foreach (var previous in existingJobs[job.RequestId]
                .Where(stored => !string.Equals(stored.FilePath, item.FilePath, StringComparison.OrdinalIgnoreCase)))
            {
                TryDelete(previous.FilePath);
            }
        }

        return saved.OrderByDescending(job => job.CreatedAtUtcMs).ToList();
    }

    public void DeleteJob(string filePath)
    {
        TryDelete(filePath);
    }

    private StoredDesktopGenerationJob? LoadJob(string path)
    {
        try
        {
            var plainBytes = PortableStoragePaths.UnprotectBytes(File.ReadAllBytes(path));
            var job = JsonSerializer.Deserialize<DesktopGenerationJob>(plainBytes);
            return job == null ? null : new StoredDesktopGenerationJob(path, job);
        }
        catch
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }
}

public sealed class StoredDesktopGenerationJob
{
    public StoredDesktopGenerationJob(string filePath, DesktopGenerationJob job)
    {
        FilePath = filePath;
        Job = job;
    }

    public string FilePath { get; }
    public DesktopGenerationJob Job { get; }
    public string RequestId => Job.RequestId;
    public string ClientName => Job.ClientName;
    public long CreatedAtUtcMs => Job.CreatedAtUtcMs;
    public string CategorySummary => string.Join(", ",
        Job.Categories.Select(category => category.Title).Where(title => !string.IsNullOrWhiteSpace(title)));

    public override string ToString()
    {
        var date = DateTimeOffset.FromUnixTimeMilliseconds(CreatedAtUtcMs).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        var summary = string.IsNullOrWhiteSpace(CategorySummary) ? PribeTro.Windows.Localization.UiText.Get("NoCategories") : CategorySummary;
        return $"{date} • {ClientName} • {summary}";
    }
}
