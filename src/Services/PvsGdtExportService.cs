/*
 * Builds two tagged-record export files from one generated report: each field becomes a line of
 * three-digit byte length, four-digit field code, Latin-1 payload and CRLF. The GDT builder and
 * the BDT builder each assemble an ordered list of (code, value) pairs, then pass it to
 * EncodeGdtWithLengthField, which inserts the 8100 total-length record. ExportToDirectory calls
 * both builders and writes the files under one shared name stem. The same file also holds display
 * models for the report archive: the client filter entry, the report card and the pending-job
 * card, each computing all its labels once from stored data.
 */
using System.IO;
using System.Text;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public static class PvsGdtExportService
{
    /// <summary>
    /// Each record's length prefix counts the bytes this encoding produces. Characters that
    /// NormalizeToLatin1Safe does not map and that fall outside Latin-1 go through the encoding's
    /// replacement fallback.
    /// </summary>
    private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    public static byte[] BuildGdt210Bytes(LocalDesktopGeneratedReport report, DesktopUiSettings settings)
    {
        // A zero or negative timestamp falls back to the current time, so two builds of such a
        // report can carry different 6200/6201 values.
        var createdLocal = report.CreatedAtUtcMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(report.CreatedAtUtcMs).ToLocalTime()
            : DateTimeOffset.Now;

        // 8100 must not be added here, because EncodeGdtWithLengthField inserts it right after the
        // first entry, so 8000 has to stay first.
        var fieldsWithout8100 = new List<(string FieldCode, string Value)>
        {
            ("8000", "6310"), // Satzart: Leistungs-/Dokumentationsdatensatz
            ("9218", "02.10"), // GDT-Version seit 2.1.0
            ("8315", "PVS"),
            ("8316", "PRIBETRO"),
            ("9206", "3"), // Zeichensatz: ANSI/ISO 8859-1
            ("3000", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.Chiffre) ? $"PAT-{report.ClientId}" : report.Chiffre, 30)),
            ("3101", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.ClientName) ? report.Chiffre : report.ClientName, 45)),
            ("8402", MapProcedureCode(report.TemplateId, settings.DefaultTherapyModality)),
            ("6200", createdLocal.ToString("ddMMyyyy")), // TTMMJJJJ
            ("6201", createdLocal.ToString("HHmmss")),   // hhmmss (fuer Export-Nachvollziehbarkeit)
            ("6220", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.Title) ? "Psychotherapeutische Dokumentation (Entwurf)" : report.Title, 60)),
            ("8410", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.TemplateId) ? "DOKU" : report.TemplateId!.ToUpperInvariant(), 20))
        };

        // 6221 is written only when a therapist name is set, so the record count varies with
        // settings.
        if (!string.IsNullOrWhiteSpace(settings.TherapistName))
        {
            fieldsWithout8100.Add(("6221", SanitizeSingleLine("Behandler: " + settings.TherapistName, 60)));
        }

        // Each wrapped body line of at most 60 characters becomes its own 6228 record, and blank
        // lines produce none.
        foreach (var line in WrapLines(CleanMarkdownForPvs(report.Body), 60))
        {
            fieldsWithout8100.Add(("6228", line));
        }

        fieldsWithout8100.Add(("6227", "Hinweis: Administrativer Entwurf (kein Medizinprodukt nach MDR)."));
        // The prefix is 38 characters, so with the 60-character cap only 22 characters of
        // ApprovedBy survive. A null ApprovedBy leaves just the trimmed prefix.
        fieldsWithout8100.Add(("6227", report.IsApproved
            ? SanitizeSingleLine("Fachlich geprueft & freigegeben durch " + report.ApprovedBy, 60)
            : "Status: Ungepruefter Entwurf - fachliche Pruefung nach § 630f BGB erforderlich."));

        return EncodeGdtWithLengthField(fieldsWithout8100);
    }

    /// <summary>
    /// A smaller record set than the GDT file: type 6100, no version or charset fields, modality
    /// and age group in 6225, and one disclaimer.
    /// </summary>
    public static byte[] BuildBdtBytes(LocalDesktopGeneratedReport report, DesktopUiSettings settings)
    {
        var createdLocal = report.CreatedAtUtcMs > 0
            ? DateTimeOffset.FromUnixTimeMilliseconds(report.CreatedAtUtcMs).ToLocalTime()
            : DateTimeOffset.Now;

        var fieldsWithout8100 = new List<(string FieldCode, string Value)>
        {
            ("8000", "6100"),
            ("3000", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.Chiffre) ? $"PAT-{report.ClientId}" : report.Chiffre, 30)),
            ("3101", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.ClientName) ? report.Chiffre : report.ClientName, 45)),
            ("6200", createdLocal.ToString("ddMMyyyy")),
            ("6220", SanitizeSingleLine(string.IsNullOrWhiteSpace(report.Title) ? "PribeTro Dokumentation" : report.Title, 60)),
            ("6225", SanitizeSingleLine($"Verfahren: {settings.DefaultTherapyModality} / {settings.DefaultAgeGroup}", 60))
        };

        foreach (var line in WrapLines(CleanMarkdownForPvs(report.Body), 60))
        {
            fieldsWithout8100.Add(("6228", line));
        }

        fieldsWithout8100.Add(("6227", "PribeTro Entwurf (kein Medizinprodukt nach MDR, § 630f BGB)."));

        return EncodeGdtWithLengthField(fieldsWithout8100);
    }

    public static PvsExportResult ExportToDirectory(LocalDesktopGeneratedReport report, DesktopUiSettings settings, string targetDirectory)
    {
        // CreateDirectory is a no-op for an existing directory, so repeated exports into the same
        // folder proceed.
        Directory.CreateDirectory(targetDirectory);

        var safeClient = SanitizeFileToken(string.IsNullOrWhiteSpace(report.Chiffre) ? $"klient_{report.ClientId}" : report.Chiffre);
        // The file-name stamp uses the export moment, not the report's creation time. Both files
        // share it, so .gdt and .bdt pair up by name. Two exports for the same client within one
        // second produce identical names, and WriteAllBytes replaces the earlier files.
        var safeTime = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var gdt = BuildGdt210Bytes(report, settings);
        var bdt = BuildBdtBytes(report, settings);

        var gdtPath = Path.Combine(targetDirectory, $"PRIBETRO_{safeClient}_{safeTime}.gdt");
        var bdtPath = Path.Combine(targetDirectory, $"PRIBETRO_{safeClient}_{safeTime}.bdt");

        File.WriteAllBytes(gdtPath, gdt);
        File.WriteAllBytes(bdtPath, bdt);

        // Decoding as ASCII is used only to count records. Every record ends in CRLF, so the count
        // includes the inserted 8100 line.
        var gdtText = Encoding.ASCII.GetString(gdt);
        var lineCount = gdtText.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;
        return new PvsExportResult(gdtPath, bdtPath, gdt.Length, bdt.Length, lineCount);
    }

    /// <summary>
    /// 8100 holds the total byte length of the output, including the 8100 record itself, so its
    /// value depends on its own size.
    /// </summary>
    private static byte[] EncodeGdtWithLengthField(List<(string FieldCode, string Value)> fieldsWithout8100)
    {
        var dataLines = new List<byte[]>();
        foreach (var item in fieldsWithout8100)
        {
            dataLines.Add(EncodeLine(item.FieldCode, item.Value));
        }

        var dataLength = dataLines.Sum(b => b.Length);
        // 14 is the size of an 8100 line with a five-digit value: 3 + 4 + 5 + 2. For example, 486
        // data bytes give a guess of 500. The line is 14 bytes, 486 + 14 = 500 matches, and the
        // loop exits on the first pass. Only totals of 100000 or more make D5 print six digits and
        // need another pass.
        var targetTotal = dataLength + 14;
        
        // Iterative calculation to accommodate digit length changes
        for (var iter = 0; iter < 4; iter++)
        {
            var test8100Line = EncodeLine("8100", targetTotal.ToString("D5"));
            var calculatedTotal = dataLength + test8100Line.Length;
            if (calculatedTotal == targetTotal)
            {
                break;
            }
            targetTotal = calculatedTotal;
        }
        
        var final8100Line = EncodeLine("8100", targetTotal.ToString("D5"));

        // Output order is first data record, then 8100, then the rest. dataLines[0] requires at
        // least one field, which both callers always supply.
        using var ms = new MemoryStream(targetTotal);
        ms.Write(dataLines[0]);
        ms.Write(final8100Line);
        for (var i = 1; i < dataLines.Count; i++)
        {
            ms.Write(dataLines[i]);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// For example, code 8000 with value 6310 gives 3 + 4 + 4 + 2 = 13 bytes, written as "0138000"
    /// + "6310" + CRLF. An umlaut counts as one byte, because the length is measured after Latin-1
    /// encoding.
    /// </summary>
    private static byte[] EncodeLine(string fieldCode, string value)
    {
        var safe = NormalizeToLatin1Safe(value);
        var payload = Latin1.GetBytes(safe);

        // 3 length + 4 field + payload + CRLF
        var total = 3 + 4 + payload.Length + 2;
        // A three-digit prefix cannot express more than 999, so the payload is cut to 990 bytes.
        // Wrapped body lines never get near this limit.
        if (total > 999)
        {
            // Keep deterministic format for very long lines.
            var hardLimit = 999 - 7 - 2;
            payload = payload.AsSpan(0, hardLimit).ToArray();
            total = 999;
        }

        // The prefix is seven bytes, assuming every field code is four ASCII characters.
        var prefix = Encoding.ASCII.GetBytes($"{total:D3}{fieldCode}");
        var result = new byte[total];
        Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
        Buffer.BlockCopy(payload, 0, result, prefix.Length, payload.Length);
        result[^2] = (byte)'\r';
        result[^1] = (byte)'\n';
        return result;
    }

    /// <summary>
    /// Checks run in order, so a template containing both "kjp" and "ptv3" maps to KJP. With a null
    /// modality and template "PTV3_Umwandlung", the result is "PTV3-VT".
    /// </summary>
    private static string MapProcedureCode(string? templateId, string modality)
    {
        var mod = (modality ?? "VT").Trim().ToUpperInvariant();
        var template = (templateId ?? string.Empty).Trim().ToLowerInvariant();

        if (template.Contains("kjp")) return "KJP-" + mod;
        if (template.Contains("ptv3") || template.Contains("umwandlung") || template.Contains("fortfuehrung")) return "PTV3-" + mod;
        return "PSY-" + mod;
    }

    /// <summary>
    /// Headings become uppercase labels with a colon, for example "## Anamnese" becomes
    /// "ANAMNESE:". Bold, underline and code markers are stripped, but single * or _ remain.
    /// </summary>
    private static string CleanMarkdownForPvs(string? markdown)
    {
        if (string.IsNullOrWhiteSpace(markdown)) return string.Empty;
        var sb = new StringBuilder();
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.Trim();
            if (line.StartsWith('#'))
            {
                line = line.TrimStart('#', ' ').ToUpperInvariant() + ":";
            }
            line = line.Replace("**", string.Empty).Replace("__", string.Empty).Replace("`", string.Empty);
            sb.AppendLine(line);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns trimmed lines of at most maxWidth characters, dropping empty paragraphs.
    /// </summary>
    private static IEnumerable<string> WrapLines(string text, int maxWidth)
    {
        var safe = text.Replace("\r\n", "\n");
        foreach (var paragraph in safe.Split('\n'))
        {
            var line = paragraph.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            while (line.Length > maxWidth)
            {
                // The search runs backward from index maxWidth, so a space exactly there still
                // yields a full-width piece. For example, a 70-character line whose last space
                // within range is at 55 gives 55 characters, then the 14-character remainder.
                var split = line.LastIndexOf(' ', maxWidth);
                // With no usable space, the line is hard-cut at maxWidth, which can split a word.
                if (split <= 0) split = maxWidth;
                yield return line[..split].Trim();
                line = line[split..].Trim();
            }
            if (!string.IsNullOrEmpty(line))
            {
                yield return line;
            }
        }
    }

    private static string SanitizeSingleLine(string? value, int maxLen)
    {
        var normalized = NormalizeToLatin1Safe(value)
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Trim();
        // Trimming again after the cut means the result can be shorter than maxLen.
        return normalized.Length > maxLen ? normalized[..maxLen].Trim() : normalized;
    }

    /// <summary>
    /// Only these typographic characters are replaced with ASCII equivalents. Everything else
    /// passes through unchanged.
    /// </summary>
    private static string NormalizeToLatin1Safe(string? input)
    {
        if (string.IsNullOrEmpty(input)) return string.Empty;
        return input
            .Replace("→", "->")
            .Replace("–", "-")
            .Replace("—", "-")
            .Replace("„", "\"")
            .Replace("“", "\"")
            .Replace("”", "\"")
            .Replace("’", "'")
            .Replace("•", "-")
            ;
    }

    /// <summary>
    /// Invalid file-name characters and whitespace become underscores, and leading and trailing
    /// underscores are trimmed. For example, "AB 12/3" becomes "AB_12_3". An input left empty falls
    /// back to "bericht".
    /// </summary>
    private static string SanitizeFileToken(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (invalid.Contains(ch) || char.IsWhiteSpace(ch))
            {
                sb.Append('_');
            }
            else
            {
                sb.Append(ch);
            }
        }
        var cleaned = sb.ToString().Trim('_');
        return string.IsNullOrEmpty(cleaned) ? "bericht" : cleaned;
    }
}

/// <summary>
/// IsAllClientsOption marks the aggregate entry, whose counts cover all clients instead of one.
/// </summary>
public sealed record ClientDossierOption(
    string ClientKey,
    string ClientName,
    string Chiffre,
    int TotalReports,
    int ApprovedReports,
    int DraftReports,
    long LatestCreatedAtUtcMs,
    bool IsAllClientsOption = false)
{
    /// <summary>
    /// For example, client "Anna", Chiffre "K7" and 3 reports show "Anna · K7 (3)". Without a
    /// Chiffre the middle part is dropped.
    /// </summary>
    public string DisplayTitle => IsAllClientsOption
        ? $"Alle Klienten ({TotalReports})"
        : string.IsNullOrWhiteSpace(Chiffre)
            ? $"{ClientName} ({TotalReports})"
            : $"{ClientName} · {Chiffre} ({TotalReports})";

    /// <summary>
    /// Only the per-client subtitle switches to the singular "Bericht" when there is one report.
    /// </summary>
    public string Subtitle => IsAllClientsOption
        ? $"{TotalReports} Berichte gesamt · {ApprovedReports} freigegeben · {DraftReports} Entwürfe"
        : $"Chiffre: {(string.IsNullOrWhiteSpace(Chiffre) ? "—" : Chiffre)} · {TotalReports} {(TotalReports == 1 ? "Bericht" : "Berichte")} ({ApprovedReports} freigegeben)";

    /// <summary>
    /// Returning DisplayTitle makes controls that show items without a template display the same
    /// text.
    /// </summary>
    public override string ToString() => DisplayTitle;
}

/// <summary>
/// Presentation model for a single report card in the archive UI. Decouples the XAML DataTemplate
/// from the stored report shape so callers don't sprinkle ExtractPreviewSnippet / computed labels
/// throughout the code-behind.
/// </summary>
public sealed class ReportCardViewModel
{
    /// <summary>
    /// All labels are computed once here and never change, so a modified report needs a new card.
    /// </summary>
    public ReportCardViewModel(StoredDesktopGeneratedReport stored)
    {
        Stored = stored;
        var r = stored.Report;
        // Title falls back to ReportType, then to "Bericht".
        Title = string.IsNullOrWhiteSpace(r.Title)
            ? (string.IsNullOrWhiteSpace(r.ReportType) ? "Bericht" : r.ReportType)
            : r.Title.Trim();
        ClientName = string.IsNullOrWhiteSpace(r.ClientName) ? "Unbenannter Klient" : r.ClientName.Trim();
        Chiffre = r.Chiffre?.Trim() ?? string.Empty;
        ClientMetaLine = string.IsNullOrWhiteSpace(Chiffre)
            ? ClientName
            : ClientName + " · " + Chiffre;
        // Unlike the export, a zero timestamp is not replaced here and shows the Unix epoch in
        // local time.
        var when = DateTimeOffset.FromUnixTimeMilliseconds(r.CreatedAtUtcMs).ToLocalTime();
        CreatedDisplay = when.ToString("dd.MM.yyyy · HH:mm");
        IsApproved = r.IsApproved;
        StatusLabel = r.IsApproved ? "✓ Freigegeben" : "Entwurf";
        ModelBadge = BuildModelBadge(r);
        PreviewSnippet = ReportCatalogService.ExtractPreviewSnippet(r.Body, 110);

        var completeness = ReportCompletenessAnalyzer.Analyze(r.Body);
        MissingCount = completeness.MissingCount;
        // HasMissingSections is derived from MissingCount, so both always agree.
        HasMissingSections = completeness.MissingCount > 0;
        MissingBadge = completeness.CompactBadge;
    }

    public StoredDesktopGeneratedReport Stored { get; }
    public string Title { get; }
    public string ClientName { get; }
    public string Chiffre { get; }
    public string ClientMetaLine { get; }
    public string CreatedDisplay { get; }
    public bool IsApproved { get; }
    public string StatusLabel { get; }
    /// <summary>
    /// User-facing label for the AI backend that produced this report.
    /// </summary>
    public string ModelBadge { get; }
    public string PreviewSnippet { get; }
    public int MissingCount { get; }
    public bool HasMissingSections { get; }
    public string MissingBadge { get; }

    /// <summary>
    /// Priority is: a "gemma" label, then PURE_SYMBOLIC, then any other label except
    /// deterministic/none, then SynthesisMode.
    /// </summary>
    private static string BuildModelBadge(LocalDesktopGeneratedReport r)
    {
        if (!string.IsNullOrWhiteSpace(r.ModelLabel))
        {
            var trimmed = r.ModelLabel.Trim();
            if (trimmed.Contains("gemma", StringComparison.OrdinalIgnoreCase))
            {
                var index = trimmed.IndexOf("gemma", StringComparison.OrdinalIgnoreCase);
                // The text is kept from the first "gemma" onward, in its original case. For
                // example, "local-Gemma-2b" becomes "Gemma-2b".
                return trimmed[index..];
            }
            if (trimmed.Contains("PURE_SYMBOLIC", StringComparison.OrdinalIgnoreCase))
            {
                return "Standard";
            }
            // "deterministic" / "none" / empty → not an AI model, it's the base-module path.
            if (!string.Equals(trimmed, "deterministic", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(trimmed, "none", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }
        }
        // Reached only when the label is empty, "deterministic" or "none".
        if (string.Equals(r.SynthesisMode, "HYBRID_LLM_VERIFIED", StringComparison.OrdinalIgnoreCase))
        {
            return "Lokale KI";
        }
        return "Standard";
    }
}

public sealed class PendingJobCardViewModel
{
    public PendingJobCardViewModel(StoredDesktopGenerationJob stored)
    {
        Stored = stored;
        ClientName = string.IsNullOrWhiteSpace(stored.ClientName) ? "Unbenannter Klient" : stored.ClientName.Trim();
        // The larger of the declared count and the list size is used, and at least one session is
        // always shown.
        var count = Math.Max(stored.Job.SourceSessionCount, stored.Job.SourceSessions.Count);
        if (count <= 0) count = 1;
        SessionCountLabel = count == 1 ? "1 Sitzung" : $"{count} Sitzungen";
        var when = DateTimeOffset.FromUnixTimeMilliseconds(stored.CreatedAtUtcMs).ToLocalTime();
        CreatedDisplay = when.ToString("dd.MM.yyyy · HH:mm");
        // The job's session title serves as the requested report type, with "Bericht" as the
        // fallback.
        RequestedTypeLabel = string.IsNullOrWhiteSpace(stored.Job.SessionTitle) ? "Bericht" : stored.Job.SessionTitle.Trim();
    }

    public StoredDesktopGenerationJob Stored { get; }
    public string ClientName { get; }
    public string SessionCountLabel { get; }
    public string CreatedDisplay { get; }
    public string RequestedTypeLabel { get; }
}
