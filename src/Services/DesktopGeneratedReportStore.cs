/*
 * Keeps generated reports as one .psreport file each in a report folder, holding the report's
 * indented JSON after it passes through PortableStoragePaths.ProtectBytes. Loading reverses this
 * for every file, silently drops files that cannot be read, and sorts newest first. Update and
 * Delete take only the file name from the caller and resolve it under the folder again.
 * StoredDesktopGeneratedReport pairs a report with its file path and supplies the text shown for
 * it in lists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class DesktopGeneratedReportStore
{
    private readonly string _root;

    /// <param name="rootOverride">
    /// Optionales Übersteuern des Speicherorts — Standard ist
    /// <see cref="PortableStoragePaths.ReportsDir"/>.
    /// </param>
    public DesktopGeneratedReportStore(string? rootOverride = null)
    {
        // An empty or whitespace override counts as no override.
        _root = string.IsNullOrWhiteSpace(rootOverride)
            ? PortableStoragePaths.ReportsDir
            : rootOverride;
    }

    public IReadOnlyList<StoredDesktopGeneratedReport> LoadReports()
    {
        // Creating the folder first means an empty list is returned on first use instead of an
        // exception.
        Directory.CreateDirectory(_root);
        return Directory.EnumerateFiles(_root, "*.psreport")
            .Select(TryLoad)
            .Where(x => x is not null)
            .Cast<StoredDesktopGeneratedReport>()
            .OrderByDescending(x => x.Report.CreatedAtUtcMs)
            .ToList();
    }

    public StoredDesktopGeneratedReport Save(LocalDesktopGeneratedReport report)
    {
        Directory.CreateDirectory(_root);
        var safeId = PortableStoragePaths.ComputeSafeOpaqueFileId($"{report.ReportId}|{report.RequestId}|{report.CreatedAtUtcMs}");
        // The creation timestamp prefix lets files be told apart by creation time, and the opaque
        // id keeps names and ids out of the file name.
        var fileName = $"{report.CreatedAtUtcMs}_{safeId}.psreport";
        var path = PortableStoragePaths.ResolveSafeChildPath(_root, fileName);
        WriteProtectedReport(path, report);
        return new StoredDesktopGeneratedReport(path, report);
    }

    /// <summary>
    /// Überschreibt einen bereits gespeicherten Bericht unter demselben Dateinamen im Speicherordner.
    /// Existiert die Datei nicht mehr, wird sie neu angelegt.
    /// </summary>
    public StoredDesktopGeneratedReport Update(string filePath, LocalDesktopGeneratedReport report)
    {
        Directory.CreateDirectory(_root);
        // Only the file name of the caller's path is kept, so a path pointing into another folder
        // is redirected to a file of the same name inside the report folder.
        var resolved = PortableStoragePaths.ResolveSafeChildPath(_root, Path.GetFileName(filePath));
        WriteProtectedReport(resolved, report);
        return new StoredDesktopGeneratedReport(resolved, report);
    }

    public void Delete(string filePath)
    {
        try
        {
            // Pfad wird gegen die eigene Wurzel aufgelöst, damit nur Dateien im Speicherordner gelöscht werden.
            var resolved = PortableStoragePaths.ResolveSafeChildPath(_root, Path.GetFileName(filePath));
            if (File.Exists(resolved)) File.Delete(resolved);
        }
        catch
        {
            // Löschen darf lokale Speicherverwaltung nicht verhindern.
        }
    }

    private static void WriteProtectedReport(string path, LocalDesktopGeneratedReport report)
    {
        var json = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true });
        var protectedBytes = PortableStoragePaths.ProtectBytes(Encoding.UTF8.GetBytes(json));
        // Writes the whole file in one call and replaces any existing content at that path.
        File.WriteAllBytes(path, protectedBytes);
    }

    public ReportDocument ToReportDocument(StoredDesktopGeneratedReport stored)
    {
        var report = stored.Report;
        return new ReportDocument
        {
            Title = report.Title,
            Body = report.Body,
            Summary = report.Summary,
            ReportType = report.ReportType,
            ClientName = report.ClientName,
            CreatedAtUtcMs = report.CreatedAtUtcMs,
            ExportedAtUtcMs = report.CreatedAtUtcMs,
            ExpiresAtUtcMs = 0,
            SourceLabel = report.SourceLabel,
            AttachmentsZipFileName = string.IsNullOrWhiteSpace(report.AttachmentsZipFileName) ? null : report.AttachmentsZipFileName,
            AttachmentsZipBytes = string.IsNullOrWhiteSpace(report.AttachmentsZipB64) ? null : Convert.FromBase64String(report.AttachmentsZipB64),
            JsonForExport = JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true })
        };
    }

    /// <summary>
    /// Any failure in reading, unprotecting or parsing yields null, so one damaged file does not
    /// block listing the others.
    /// </summary>
    private StoredDesktopGeneratedReport? TryLoad(string path)
    {
        try
        {
            var protectedBytes = File.ReadAllBytes(path);
            var bytes = PortableStoragePaths.UnprotectBytes(protectedBytes);
            var report = JsonSerializer.Deserialize<LocalDesktopGeneratedReport>(bytes);
            return report is null ? null : new StoredDesktopGeneratedReport(path, report);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class StoredDesktopGeneratedReport
{
    public StoredDesktopGeneratedReport(string filePath, LocalDesktopGeneratedReport report)
    {
        FilePath = filePath;
        Report = report;
    }

    public string FilePath { get; }
    public LocalDesktopGeneratedReport Report { get; }

    public override string ToString()
    {
        // Shows local creation time, client, title and mode, followed by the tags for a passed QA
        // check and for approval when those flags are set.
        var created = DateTimeOffset.FromUnixTimeMilliseconds(Report.CreatedAtUtcMs).ToLocalTime().ToString("dd.MM.yyyy HH:mm");
        var approved = Report.IsApproved ? " [FREIGEGEBEN]" : string.Empty;
        var qa = Report.QaGateValid ? " [GEPRÜFT]" : string.Empty;
        return $"{created} • {Report.ClientName} • {Report.Title} • {Report.SynthesisMode}{qa}{approved}";
    }
}
