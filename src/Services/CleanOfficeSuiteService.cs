/*
 * Turns a stored clinical report into DOCX or PDF bytes and turns a list of stored reports into an
 * XLSX overview, using two native libraries through P/Invoke. Every public export first registers
 * the license keys once per process, then passes managed data to the library and copies the
 * returned native buffer into a managed array. PDF export reuses the DOCX path and renders its
 * result. Markdown preparation runs before conversion and relies on ReportCompletenessAnalyzer to
 * spot placeholder lines. The XLSX sheet is filled cell by cell, recalculated and saved, and the
 * workbook handle is always closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

/// <summary>
/// In-App Office-Dokumenten-Export über die nativen Bibliotheken <c>CleanOffice</c> (DOCX/PDF) und
/// <c>CleanSheet</c> (XLSX).
///
/// <para><b>Lizenz:</b> Der Schlüssel kommt aus einer Umgebungsvariablen oder aus der Datei
/// <c>cleanoffice-oem.lic</c> bzw. <c>cleansheet-oem.lic</c> im Anwendungsordner und wird über
/// <c>cleanoffice_set_license_key</c> bzw. <c>cleansheet_set_license_key</c> gesetzt.
/// </para>
///
/// <para><b>Architektur:</b> P/Invoke auf <c>cleanoffice_ffi</c> und <c>cleansheet_ffi</c>. Von den Bibliotheken
/// gelieferte Strings und Puffer werden über deren eigene <c>_free_*</c>-Exports freigegeben.
/// </para>
/// </summary>
public sealed class CleanOfficeSuiteService
{
    /// <summary>
    /// Matches optional leading whitespace followed by "[cf-" up to the next closing bracket, so
    /// "Befund [cf-12]." becomes "Befund." and leaves no stray space before the period.
    /// </summary>
    private static readonly Regex CitationTagRegex = new(@"\s*\[cf-[^\]]+\]", RegexOptions.Compiled);
    private static readonly object LicenseInitLock = new();
    /// <summary>
    /// Shared by all instances; EnsureLicensesInitialized reads it outside the lock for a fast
    /// return and rechecks it inside.
    /// </summary>
    private static bool _licenseInitialized;

    /// <summary>
    /// Lädt die Lizenzschlüssel aus den Umgebungsvariablen oder aus <c>cleanoffice-oem.lic</c>/<c>cleansheet-oem.lic</c>
    /// im Anwendungsordner und registriert sie prozessweit bei den Bibliotheken. Idempotent — nur der erste Aufruf
    /// wirkt; Fehler beim Setzen werden ignoriert.
    /// </summary>
    private static void EnsureLicensesInitialized()
    {
        if (_licenseInitialized) return;
        lock (LicenseInitLock)
        {
            if (_licenseInitialized) return;
            // The flag is set before the attempts, so a missing library, a missing key or a
            // throwing call is not retried on later exports.
            _licenseInitialized = true;

            try
            {
                // The environment variable takes precedence, and the file is read only when the
                // variable is unset; an empty variable still wins and then skips registration.
                var officeToken = Environment.GetEnvironmentVariable("PRIBETRO_CLEANOFFICE_LICENSE")
                    ?? TryReadLicenseFile("cleanoffice-oem.lic");
                if (!string.IsNullOrWhiteSpace(officeToken))
                    CleanOfficeNative.cleanoffice_set_license_key(officeToken.Trim());
            }
            catch { }

            try
            {
                var sheetToken = Environment.GetEnvironmentVariable("PRIBETRO_CLEANSHEET_LICENSE")
                    ?? TryReadLicenseFile("cleansheet-oem.lic");
                if (!string.IsNullOrWhiteSpace(sheetToken))
                    CleanSheetNative.cleansheet_set_license_key(sheetToken.Trim());
            }
            catch { }
        }
    }

    /// <summary>
    /// Looks only in the application's base directory and returns null when the file is absent,
    /// which leads the caller to skip registration.
    /// </summary>
    private static string? TryReadLicenseFile(string fileName)
    {
        var path = Path.Combine(AppContext.BaseDirectory, fileName);
        return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
    }

    /// <summary>
    /// Each library is probed on its own, so one missing DLL does not hide the other's status; a
    /// library counts as available only when it returns a non-blank version string.
    /// </summary>
    public CleanOfficeSuiteStatus GetStatus()
    {
        EnsureLicensesInitialized();
        var officeAvailable = false;
        var officeVersion = string.Empty;
        try
        {
            var ptr = CleanOfficeNative.cleanoffice_version();
            if (ptr != IntPtr.Zero)
            {
                // The string is copied into managed memory before the native pointer is released
                // with the library's own free function.
                officeVersion = Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
                CleanOfficeNative.cleanoffice_free_string(ptr);
                officeAvailable = !string.IsNullOrWhiteSpace(officeVersion);
            }
        }
        catch
        {
            // P/Invoke-Fehlschlag (z. B. fehlende Bibliothek) — Status meldet die Bibliothek dann als nicht verfügbar.
        }

        // Same probe as above for the spreadsheet library, which has its own release function.
        var sheetAvailable = false;
        var sheetVersion = string.Empty;
        try
        {
            var ptr = CleanSheetNative.cleansheet_version();
            if (ptr != IntPtr.Zero)
            {
                sheetVersion = Marshal.PtrToStringUTF8(ptr) ?? string.Empty;
                CleanSheetNative.cleansheet_free_str(ptr);
                sheetAvailable = !string.IsNullOrWhiteSpace(sheetVersion);
            }
        }
        catch
        {
        }

        return new CleanOfficeSuiteStatus(
            officeAvailable,
            officeVersion,
            sheetAvailable,
            sheetVersion,
            "RenderLabels Office Suite · Royalty-Free OEM (100 % Offline)");
    }

    /// <summary>
    /// Markdown aus dem Berichtsentwurf für den Export aufbereiten: Zitations-Tags (<c>[cf-…]</c>) optional entfernen,
    /// bei fehlendem Titel-Header einen Kopf ergänzen und Platzhalter-Zeilen vereinheitlichen.
    /// </summary>
    public string PrepareCleanMarkdownForExport(LocalDesktopGeneratedReport report, string bodyMarkdown, bool includeCitations)
    {
        // Line endings are normalised first so that the later split on '\n' leaves no trailing
        // '\r' and the "# " check sees the real first character after Trim.
        var text = (bodyMarkdown ?? string.Empty).Replace("\r\n", "\n").Trim();

        // When citations are kept, the tags pass through unchanged into the exported document.
        if (!includeCitations)
            text = CitationTagRegex.Replace(text, string.Empty);

        // Kopf-Header nur setzen, wenn der Body nicht bereits mit einem Titel-Header beginnt.
        if (!text.StartsWith("# ", StringComparison.Ordinal))
        {
            var header = new StringBuilder();
            // Blank fields fall back to a fixed title or a dash, and the Chiffre segment is left
            // out entirely when empty, giving for example "**Klient:** A | **Stand:** 01.02.2024".
            header.Append("# ").AppendLine(string.IsNullOrWhiteSpace(report.Title) ? "Klinischer Bericht" : report.Title.Trim());
            header.AppendLine();
            header.Append("**Klient:** ").Append(string.IsNullOrWhiteSpace(report.ClientName) ? "—" : report.ClientName.Trim());
            if (!string.IsNullOrWhiteSpace(report.Chiffre)) header.Append(" | **Chiffre:** ").Append(report.Chiffre!.Trim());
            // The date is the report's creation time converted to local time, not the export time.
            header.Append(" | **Stand:** ")
                .AppendLine(DateTimeOffset.FromUnixTimeMilliseconds(report.CreatedAtUtcMs).ToLocalTime().ToString("dd.MM.yyyy"));
            header.AppendLine();
            header.AppendLine("---");
            header.AppendLine();
            header.Append(text);
            text = header.ToString();
        }

        // Platzhalter-Zeilen für fehlende Abschnitte auf einen einheitlichen Einzeiler normalisieren.
        var lines = text.Split('\n');
        // The scan covers the whole text, including the header added above, and rewrites each
        // matching line in place.
        for (var i = 0; i < lines.Length; i++)
        {
            if (ReportCompletenessAnalyzer.IsMissingPlaceholderLine(lines[i]))
                lines[i] = "*[Noch offen – im Sitzungstranskript nicht erwähnt; bei Bedarf ergänzen]*";
        }

        return string.Join("\n", lines);
    }

    /// <summary>In-App DOCX-Export über <c>cleanoffice_convert</c>.</summary>
    public byte[] ExportReportToDocx(LocalDesktopGeneratedReport report, string bodyMarkdown, bool includeCitations = false)
    {
        EnsureLicensesInitialized();
        var markdown = PrepareCleanMarkdownForExport(report, bodyMarkdown, includeCitations);
        var bytes = Encoding.UTF8.GetBytes(markdown);

        // Pinning keeps the garbage collector from moving the array while the native code reads
        // from its address; the handle is released in finally.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        CoBytes result = default;
        try
        {
            result = CleanOfficeNative.cleanoffice_convert(pin.AddrOfPinnedObject(), (nuint)bytes.Length, "docx", 0);
            // A zero status alone is not trusted; a null pointer or an empty buffer is also
            // treated as failure.
            if (result.Status != 0 || result.Ptr == IntPtr.Zero || result.Len == 0)
                throw new InvalidOperationException($"CleanOffice DOCX-Export fehlgeschlagen (Status {result.Status}).");

            // The native buffer is copied into a managed array before finally releases it, so the
            // returned bytes do not depend on library memory.
            var output = new byte[(int)result.Len];
            Marshal.Copy(result.Ptr, output, 0, output.Length);
            return output;
        }
        finally
        {
            pin.Free();
            // Freeing only when a pointer came back avoids passing the default struct to the
            // library after a failed or throwing call.
            if (result.Ptr != IntPtr.Zero) CleanOfficeNative.cleanoffice_free_bytes(result);
        }
    }

    /// <summary>
    /// In-App PDF-Export: erst Markdown → DOCX, dann über <c>cleanoffice_render_pdf</c> zu PDF.
    /// <paramref name="archivalPdfA3b"/> wählt das Archivprofil PDF/A-3b, sonst normales PDF.
    /// </summary>
    public byte[] ExportReportToPdf(LocalDesktopGeneratedReport report, string bodyMarkdown, bool includeCitations = false, bool archivalPdfA3b = false)
    {
        EnsureLicensesInitialized();
        // The PDF is rendered from the finished DOCX bytes, so header, citation filtering and
        // placeholder normalisation are identical in both formats.
        var docx = ExportReportToDocx(report, bodyMarkdown, includeCitations);
        // render_pdf-Profil: 1 = PDF/A-3b, sonst (2) normales PDF
        int profile = archivalPdfA3b ? 1 : 2;

        // Same pin, copy and free pattern as the DOCX export, applied to the intermediate DOCX
        // bytes.
        var pin = GCHandle.Alloc(docx, GCHandleType.Pinned);
        CoBytes result = default;
        try
        {
            result = CleanOfficeNative.cleanoffice_render_pdf(pin.AddrOfPinnedObject(), (nuint)docx.Length, profile);
            if (result.Status != 0 || result.Ptr == IntPtr.Zero || result.Len == 0)
                throw new InvalidOperationException($"CleanOffice PDF-Export fehlgeschlagen (Status {result.Status}).");

            var output = new byte[(int)result.Len];
            Marshal.Copy(result.Ptr, output, 0, output.Length);
            return output;
        }
        finally
        {
            pin.Free();
            if (result.Ptr != IntPtr.Zero) CleanOfficeNative.cleanoffice_free_bytes(result);
        }
    }

    /// <summary>
    /// In-App XLSX-Export über <c>CleanSheet</c>: Kopfzeile mit Filter und Erstellzeit, Kennzahlen als Formeln
    /// (COUNTA/COUNTIF/AVERAGE) in Zeile 3, Spaltenüberschriften in Zeile 6 und ab Zeile 7 eine Zeile je Bericht.
    /// </summary>
    public byte[] ExportPracticeAnalyticsToXlsx(IReadOnlyList<StoredDesktopGeneratedReport> reports, string filterLabel = "Alle Klienten")
    {
        EnsureLicensesInitialized();
        // The library hands out a numeric handle, with zero meaning no workbook; it stays open
        // until the close call in finally.
        var wb = CleanSheetNative.cleansheet_wb_new();
        if (wb == 0UL) throw new InvalidOperationException("CleanSheet Workbook konnte nicht erstellt werden.");
        CsBytes xlsxBytes = default;
        try
        {
            SetCell(wb, "A1", "PribeTro Praxis- & Berichtsauswertung");
            SetCell(wb, "B1", filterLabel);
            SetCell(wb, "C1", $"Erstellt am {DateTime.Now:dd.MM.yyyy HH:mm}");

            const int headerRow = 6;
            var firstDataRow = headerRow + 1;
            // Data rows start below the header in row 6; with 3 reports, rows 7 to 9 are used and
            // the formulas cover A7:A9. Math.Max keeps the range at least one row long.
            var lastDataRow = Math.Max(firstDataRow, headerRow + reports.Count);

            SetCell(wb, "A3", "Berichte gesamt");
            // With no reports, literal values replace the formulas so that no formula refers to an
            // empty range.
            SetCell(wb, "B3", reports.Count > 0 ? $"=COUNTA(A{firstDataRow}:A{lastDataRow})" : "0");
            SetCell(wb, "C3", "Freigegeben");
            // These COUNTIF criteria must stay identical to the status texts written into column E
            // in the row loop, or the counts drop to zero.
            SetCell(wb, "D3", reports.Count > 0 ? $"=COUNTIF(E{firstDataRow}:E{lastDataRow},\"Freigegeben\")" : "0");
            SetCell(wb, "E3", "Entwürfe");
            SetCell(wb, "F3", reports.Count > 0 ? $"=COUNTIF(E{firstDataRow}:E{lastDataRow},\"Entwurf\")" : "0");
            SetCell(wb, "G3", "Ø Vollständigkeit (%)");
            SetCell(wb, "H3", reports.Count > 0 ? $"=AVERAGE(F{firstDataRow}:F{lastDataRow})" : "100");

            SetCell(wb, "A6", "Datum");
            SetCell(wb, "B6", "Klient");
            SetCell(wb, "C6", "Chiffre");
            SetCell(wb, "D6", "Berichtstyp");
            SetCell(wb, "E6", "Status");
            SetCell(wb, "F6", "Vollständigkeit (%)");
            SetCell(wb, "G6", "Offene Abschnitte");
            SetCell(wb, "H6", "KI-Modell");
            SetCell(wb, "I6", "Freigabe durch");

            for (var i = 0; i < reports.Count; i++)
            {
                var row = firstDataRow + i;
                var item = reports[i].Report;
                // Completeness is recomputed from the stored body for every row, not read from a
                // stored field.
                var completeness = ReportCompletenessAnalyzer.Analyze(item.Body);
                var createdLocal = DateTimeOffset.FromUnixTimeMilliseconds(item.CreatedAtUtcMs)
                    .ToLocalTime().ToString("dd.MM.yyyy HH:mm");

                SetCell(wb, $"A{row}", createdLocal);
                SetCell(wb, $"B{row}", string.IsNullOrWhiteSpace(item.ClientName) ? "Unbenannt" : item.ClientName);
                SetCell(wb, $"C{row}", item.Chiffre ?? string.Empty);
                SetCell(wb, $"D{row}", string.IsNullOrWhiteSpace(item.Title) ? item.ReportType : item.Title);
                SetCell(wb, $"E{row}", item.IsApproved ? "Freigegeben" : "Entwurf");
                SetCell(wb, $"F{row}", completeness.PercentComplete.ToString());
                // Open sections are joined into a single cell as a comma-separated list.
                SetCell(wb, $"G{row}", completeness.MissingCount == 0 ? "Keine" : string.Join(", ", completeness.MissingSections));
                SetCell(wb, $"H{row}", string.IsNullOrWhiteSpace(item.ModelLabel) ? item.SynthesisMode : item.ModelLabel);
                SetCell(wb, $"I{row}", item.IsApproved ? item.ApprovedBy : "—");
            }

            // The sheet is recalculated before saving so that the formula cells in row 3 carry
            // computed values in the file.
            CleanSheetNative.cleansheet_wb_recalc(wb);
            var status = CleanSheetNative.cleansheet_wb_save(wb, "xlsx", out xlsxBytes);
            if (status != 0 || xlsxBytes.Ptr == IntPtr.Zero || xlsxBytes.Len == 0)
                throw new InvalidOperationException($"CleanSheet XLSX-Export fehlgeschlagen (Code {status}).");

            var output = new byte[(int)xlsxBytes.Len];
            Marshal.Copy(xlsxBytes.Ptr, output, 0, output.Length);
            return output;
        }
        finally
        {
            // The saved buffer is released before the workbook is closed, and both steps also run
            // when a cell write or the save throws.
            if (xlsxBytes.Ptr != IntPtr.Zero) CleanSheetNative.cleansheet_free_bytes(xlsxBytes);
            CleanSheetNative.cleansheet_wb_close(wb);
        }
    }

    /// <summary>
    /// Every write goes to the first sheet (index 0); a value beginning with "=" is how formulas
    /// are passed, and null is written as an empty cell.
    /// </summary>
    private static void SetCell(ulong wb, string a1, string value)
        => CleanSheetNative.cleansheet_wb_set_cell(wb, 0, a1, value ?? string.Empty);

    /// <summary>
    /// Invalid file-name characters become underscores, runs of whitespace become one underscore,
    /// and the result is cut to 48 characters, so " Max  Müller/2 " gives "Max_Müller_2".
    /// </summary>
    public static string SanitizeFileNameSegment(string? raw, string fallback)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;
        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(raw.Trim().Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        safe = Regex.Replace(safe, @"\s+", "_");
        return string.IsNullOrWhiteSpace(safe) ? fallback : safe[..Math.Min(safe.Length, 48)];
    }

    /// <summary>
    /// Tries to open the file with its associated application through the shell, and if that
    /// throws, opens Explorer with the file selected instead.
    /// </summary>
    public static void OpenFileOrRevealInExplorer(string filePath)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(filePath)
            {
                UseShellExecute = true
            });
        }
        catch
        {
            try
            {
                // The path is quoted so that spaces in folder or file names stay within the
                // /select argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"/select,\"{filePath}\"")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
                // Nur für Anzeige/Bedienung, nicht für Export-Integrität notwendig.
            }
        }
    }

    private static class CleanOfficeNative
    {
        /// <summary>
        /// The functions use the C calling convention, and strings marked LPUTF8Str are marshalled
        /// as UTF-8.
        /// </summary>
        private const string Lib = "cleanoffice_ffi";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cleanoffice_version();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cleanoffice_free_string(IntPtr ptr);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cleanoffice_free_bytes(CoBytes buf);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cleanoffice_set_license_key([MarshalAs(UnmanagedType.LPUTF8Str)] string key);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern CoBytes cleanoffice_convert(IntPtr data, nuint len, [MarshalAs(UnmanagedType.LPUTF8Str)] string targetFormat, int failOnLoss);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern CoBytes cleanoffice_render_pdf(IntPtr data, nuint len, int profileCode);
    }

    private static class CleanSheetNative
    {
        private const string Lib = "cleansheet_ffi";

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr cleansheet_version();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cleansheet_free_str(IntPtr ptr);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern void cleansheet_free_bytes(CsBytes buf);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cleansheet_set_license_key([MarshalAs(UnmanagedType.LPUTF8Str)] string key);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern ulong cleansheet_wb_new();

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cleansheet_wb_close(ulong handle);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cleansheet_wb_set_cell(ulong handle, uint sheetIdx, [MarshalAs(UnmanagedType.LPUTF8Str)] string a1, [MarshalAs(UnmanagedType.LPUTF8Str)] string valOrFormula);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cleansheet_wb_recalc(ulong handle);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
        public static extern int cleansheet_wb_save(ulong handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string formatName, out CsBytes outBytes);
    }

    /// <summary>
    /// The field order and types must match the native struct exactly, because it is returned by
    /// value from the convert and render calls and passed back by value to be freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CoBytes
    {
        public IntPtr Ptr;
        public nuint Len;
        public nuint Cap;
        public int Status;
    }

    /// <summary>
    /// Returned through an out parameter from the workbook save call and passed back by value to
    /// the library's byte-release function.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CsBytes
    {
        public IntPtr Ptr;
        public nuint Len;
    }
}
