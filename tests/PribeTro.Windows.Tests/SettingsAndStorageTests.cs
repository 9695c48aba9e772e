/*
 * Tests the file-backed desktop stores one at a time, each on its own new temporary folder: the
 * settings file, the job inbox, the report store and the report type catalogue. It also checks the
 * choice of LAN address and the child-path check. Each test writes through a service and reads
 * back through the same or a fresh instance, so the assertions cover what actually reached disk.
 */
using System.Text;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

public class SettingsAndStorageTests
{
    private static string NewTempDir() => Directory.CreateTempSubdirectory().FullName;

    [Fact]
    public void SettingsRoundTripThroughTheVaultFile_AndAnUnreadableFileGivesDefaults()
    {
        var dir = NewTempDir();
        var service = new DesktopUiSettingsService(dir);
        // DesktopUiSettings is compared by value below, so every field set here must survive the
        // round trip.
        var saved = new DesktopUiSettings(TherapistName: "Dr. Müller", DefaultTherapyModality: "TP", UseDarkTheme: true);

        service.Save(saved);

        var file = Path.Combine(dir, "desktop-ui-settings.dat");
        // The therapist's name must not be readable as UTF-8 text anywhere in the saved file.
        Assert.DoesNotContain("Müller", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal(saved, new DesktopUiSettingsService(dir).Load());

        // Three arbitrary bytes make the file unreadable, and Load then falls back to the default
        // settings instead of throwing.
        File.WriteAllBytes(file, [1, 2, 3]);
        Assert.Equal(new DesktopUiSettings(), service.Load());
    }

    [Fact]
    public void InboxListsJobsNewestFirst_AndDeleteJobRemovesOne()
    {
        var inbox = new DesktopGenerationInboxService(NewTempDir());
        var older = inbox.SaveJob(new DesktopGenerationJob { RequestId = "a", CreatedAtUtcMs = 1000 });
        inbox.SaveJob(new DesktopGenerationJob { RequestId = "b", CreatedAtUtcMs = 2000 });
        // Jobs are listed by CreatedAtUtcMs, newest first: "b" (2000) before "a" (1000),
        // regardless of the order they were saved.
        Assert.Equal(["b", "a"], inbox.LoadJobs().Select(j => j.RequestId));

        // A job is removed by the file path that SaveJob returned for it.
        inbox.DeleteJob(older.FilePath);
        Assert.Equal(["b"], inbox.LoadJobs().Select(j => j.RequestId));
    }

    [Fact]
    public void ReportStoreUpdatesInPlace_ListsNewestFirst_AndDeletes()
    {
        var store = new DesktopGeneratedReportStore(NewTempDir());
        var first = store.Save(new LocalDesktopGeneratedReport { ReportId = "r1", Title = "Alt", Body = "Entwurf", CreatedAtUtcMs = 100 });
        store.Save(new LocalDesktopGeneratedReport { ReportId = "r2", Title = "Neu", CreatedAtUtcMs = 200 });

        // Update rewrites the existing file, so the path stays the same, and the listing still
        // orders by CreatedAtUtcMs, which keeps r1 second.
        var updated = store.Update(first.FilePath, new LocalDesktopGeneratedReport { ReportId = "r1", Title = "Alt", Body = "Überarbeitet", CreatedAtUtcMs = 100 });

        Assert.Equal(first.FilePath, updated.FilePath);
        var reports = store.LoadReports();
        Assert.Equal(["r2", "r1"], reports.Select(r => r.Report.ReportId));
        Assert.Equal("Überarbeitet", reports[1].Report.Body);

        store.Delete(first.FilePath);
        Assert.Equal(["r2"], store.LoadReports().Select(r => r.Report.ReportId));
    }

    [Fact]
    public void ReportTypes_DefaultCatalogue_SaveLoad_AndEngineSyncKeepsStoredFlags()
    {
        var path = Path.Combine(NewTempDir(), "report_types.json");
        var store = new DesktopReportTypeStore(path);
        // With no file yet, Load returns the default catalogue.
        Assert.Equal(DesktopReportTypeStore.BuildDefaultCatalog().Select(t => t.TemplateId), store.Load().Select(t => t.TemplateId));

        store.Save([
            new DesktopReportTypePreference { TemplateId = "soap_de", Title = "SOAP", IsEnabled = false },
            new DesktopReportTypePreference { TemplateId = "dap_de", Title = "DAP", IsEnabled = true, IsDefaultForSync = true },
        ]);
        // A saved list fully replaces the default catalogue on the next load.
        Assert.Equal(["soap_de", "dap_de"], store.Load().Select(t => t.TemplateId));

        var merged = store.SyncWithEngineTemplates([
            new DradeVioTemplateDescriptor { TemplateId = "soap_de", Title = "SOAP-Notiz" },
            new DradeVioTemplateDescriptor { TemplateId = "dap_de", Title = "DAP" },
            new DradeVioTemplateDescriptor { TemplateId = "arztbrief_de", Title = "Arztbrief" },
        ]);

        // The engine's title replaces the stored one, while the stored IsEnabled survives (soap_de
        // stays off). A template new to the store arrives enabled.
        Assert.Equal([("soap_de", "SOAP-Notiz", false), ("dap_de", "DAP", true), ("arztbrief_de", "Arztbrief", true)],
            merged.Select(t => (t.TemplateId, t.Title, t.IsEnabled)));
        // Only dap_de carries the default-for-sync flag; the newly added arztbrief_de does not.
        Assert.Equal(["dap_de"], store.GetDefaultSyncTemplates().Select(t => t.TemplateId));
    }

    [Fact]
    public void LanSelectionKeepsAnOwnPreferredAddress_AndSafePathsStayInTheirFolder()
    {
        // The candidates come from this machine's interfaces, so the expected values depend on the
        // host.
        var candidates = LanNetworkSelector.GetLanCandidates();
        var best = LanNetworkSelector.SelectBestLanIpv4("203.0.113.250");
        Assert.Equal(candidates.Count > 0 ? candidates[0].IpAddress : "127.0.0.1", best);
        if (candidates.Count > 0)
            Assert.Equal(candidates[^1].IpAddress, LanNetworkSelector.SelectBestLanIpv4(candidates[^1].IpAddress));

        var root = NewTempDir();
        Assert.Equal(Path.Combine(root, "a.psreport"), PortableStoragePaths.ResolveSafeChildPath(root, "a.psreport"));
        // Both ".." and a file name that merely contains ".." are refused with an
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => PortableStoragePaths.ResolveSafeChildPath(root, ".."));
        Assert.Throws<InvalidOperationException>(() => PortableStoragePaths.ResolveSafeChildPath(root, "x..psjob"));
    }
}
