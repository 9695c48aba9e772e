/*
 * The document exports as MainWindow calls them through CleanOfficeSuiteService: a report as DOCX
 * and PDF, and the practice evaluation as XLSX, rendered by the CleanOffice/CleanSheet stand-ins.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

/// <summary>
/// Each test renders through one CleanOfficeSuiteService and inspects the bytes it returns: DOCX
/// and XLSX are opened as zip packages and their XML parts are queried, and the PDF is read as
/// Latin-1 text.
/// </summary>
public class CleanOfficeExportTests
{
    /// <summary>
    /// Body holds two level-2 headings, a bracketed citation marker and a "nicht erwähnt" line. The
    /// DOCX test expects the marker to be dropped unless the third export argument is true, and the
    /// line to be replaced by the open-item placeholder.
    /// </summary>
    private const string Body = "## Befund\nStimmung gedrückt [cf-3].\n\n## Ziele\n- nicht erwähnt";
    private static readonly LocalDesktopGeneratedReport Report = new()
    {
        Title = "Verlaufsbericht", ClientName = "Anna Beispiel", Chiffre = "AB-12", CreatedAtUtcMs = 1_700_000_000_000
    };
    private readonly CleanOfficeSuiteService _suite = new();

    /// <summary>
    /// Loads one part of the package and matches elements by local name only, so the
    /// WordprocessingML and SpreadsheetML namespaces never have to be spelled out; ToList
    /// materializes the matches while the zip is still open.
    /// </summary>
    private static IEnumerable<XElement> Elements(byte[] package, string part, string name)
    {
        using var zip = new ZipArchive(new MemoryStream(package));
        using var stream = zip.GetEntry(part)!.Open();
        return XElement.Load(stream).Descendants().Where(e => e.Name.LocalName == name).ToList();
    }

    /// <summary>
    /// A w:p element's Value concatenates the text of all its runs, so each paragraph yields one
    /// string, and an empty paragraph yields "".
    /// </summary>
    private static string[] Paragraphs(byte[] docx) => Elements(docx, "word/document.xml", "p").Select(p => p.Value).ToArray();

    [Fact]
    public void DocxExport_AddsTheHeaderDropsCitationsAndUnifiesPlaceholders()
    {
        // The expected "Stand" date is the creation timestamp converted to local time and
        // formatted as day.month.year, the same as the export's header line.
        var date = DateTimeOffset.FromUnixTimeMilliseconds(Report.CreatedAtUtcMs).ToLocalTime().ToString("dd.MM.yyyy");
        // Expected order: the title, the header line, an empty spacer paragraph, then the headings
        // without their "##" and the body lines.
        Assert.Equal(
            ["Verlaufsbericht", $"Klient: Anna Beispiel | Chiffre: AB-12 | Stand: {date}", "", "Befund", "Stimmung gedrückt.", "Ziele",
             "[Noch offen – im Sitzungstranskript nicht erwähnt; bei Bedarf ergänzen]"],
            Paragraphs(_suite.ExportReportToDocx(Report, Body, false)));

        Assert.Contains("Stimmung gedrückt [cf-3].", Paragraphs(_suite.ExportReportToDocx(Report, Body, true)));
        // A level-1 heading in the body becomes the only title, and no client header line or
        // spacer is expected.
        Assert.Equal(["Eigener Titel", "Text"], Paragraphs(_suite.ExportReportToDocx(Report, "# Eigener Titel\nText", false)));
    }

    [Fact]
    public void PdfExport_IsAPdfCarryingTheReportText()
    {
        // Latin-1 maps each byte to exactly one char, so PDF markers and text operators can be
        // searched as strings; the match on "gedrückt" shows that the umlaut is written as a
        // single Latin-1 byte.
        var pdf = Encoding.Latin1.GetString(_suite.ExportReportToPdf(Report, Body, false, false));

        Assert.StartsWith("%PDF-1.", pdf);
        Assert.EndsWith("%%EOF\n", pdf);
        Assert.Contains("(Verlaufsbericht) Tj", pdf);
        Assert.Contains("(Stimmung gedrückt.) Tj", pdf);
    }

    [Fact]
    public void AnalyticsXlsx_HoldsARowPerReportAndTheComputedFigures()
    {
        // Only the client, the approval flag and the body vary; the file path is never read here.
        static StoredDesktopGeneratedReport Stored(string client, bool approved, string body) =>
            new("r.json", new LocalDesktopGeneratedReport { ClientName = client, Title = "Bericht", IsApproved = approved, Body = body });
        var xlsx = _suite.ExportPracticeAnalyticsToXlsx(
            [Stored("Anna", true, "## A\nText\n## B\nnicht erwähnt"), Stored("Ben", true, "## A\nText"), Stored("Cem", false, "## A\nk. A.")],
            "Alle Klienten");

        // A formula cell reads as its formula followed by its computed value.
        var cells = Elements(xlsx, "xl/worksheets/sheet1.xml", "c").ToDictionary(c => (string)c.Attribute("r")!, c => c.Value);
        // Report rows start at row 7 in input order, so three reports fill rows 7 to 9 and A10
        // stays absent.
        Assert.Equal(("Anna", "Ben", "Cem", false), (cells["B7"], cells["B8"], cells["B9"], cells.ContainsKey("A10")));
        // Column F is a per-report percentage: Anna has one of two sections with content, giving
        // 50, and Cem's only section is "k. A.", giving 0.
        Assert.Equal(("Freigegeben", "Entwurf", "50", "0"), (cells["E7"], cells["E9"], cells["F7"], cells["F9"]));
        Assert.Equal("COUNTA(A7:A9)3", cells["B3"]);
        Assert.Equal("COUNTIF(E7:E9,\"Freigegeben\")2", cells["D3"]);
        Assert.Equal("COUNTIF(E7:E9,\"Entwurf\")1", cells["F3"]);
        // An average of 50 over 50, F8 and 0 means Ben's single filled section scored 100: (50 +
        // 100 + 0) / 3 = 50.
        Assert.Equal("AVERAGE(F7:F9)50", cells["H3"]);
    }
}
