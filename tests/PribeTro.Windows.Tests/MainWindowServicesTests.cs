/*
 * Tests three services used by the main window. SentenceProvenanceMatcher splits a report into
 * items and classifies each against a session transcript, reporting counts and a coverage
 * percentage. PracticeLetterheadDocxService is checked by writing a DOCX and reading back its
 * header and body XML and its entry list, with and without a logo. WatchAdbSideloadService is fed
 * blank inputs, and its results must carry a failure flag and a German error message.
 */
using System.IO.Compression;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

public class MainWindowServicesTests
{
    [Fact]
    public void ProvenanceMarksTranscriptSentencesAsEvidenceAndUnknownOnesForReview()
    {
        // The transcript has CRLF line endings and speaker labels, and the report sentence matches
        // text that follows the "Klientin:" label.
        const string transcript = "Therapeutin: Wie geht es Ihnen?\r\nKlientin: Ich schlafe seit drei Wochen kaum noch, weil die Grübelgedanken nicht aufhören.";
        const string report = "# Bericht\n\n## Anamnese\n- Ich schlafe seit drei Wochen kaum noch [cf-1a]. Die Klientin hat einen Hund namens Bello.\n\n## Befund\nNicht erwähnt.";

        var analysis = SentenceProvenanceMatcher.Analyze(report, transcript);

        // The six items in report order are the title, the Anamnese heading, the cited sentence,
        // the invented dog sentence, the Befund heading and the "Nicht erwähnt" notice; only the
        // two sentences count as content.
        Assert.Equal(
            new[] { ProvenanceMatchLevel.TemplateOrNotice, ProvenanceMatchLevel.TemplateOrNotice, ProvenanceMatchLevel.DirectEvidence,
                    ProvenanceMatchLevel.ReviewRecommended, ProvenanceMatchLevel.TemplateOrNotice, ProvenanceMatchLevel.TemplateOrNotice },
            analysis.Items.Select(i => i.Level));
        var evidence = analysis.Items[2];
        // The citation marker is stripped from the reported sentence, while the final period is
        // kept.
        Assert.Equal(("Anamnese", "Ich schlafe seit drei Wochen kaum noch."), (evidence.SectionHeading, evidence.ReportSentence));
        // The match offsets index the original transcript string, CRLF included, so a substring
        // taken with them reproduces the matched words.
        Assert.Equal("Ich schlafe seit drei Wochen kaum noch", transcript.Substring(evidence.MatchedSourceCharStart, evidence.MatchedSourceCharLength));
        // Two content sentences, one backed by evidence, gives 1 / 2 = 50.0 percent coverage; the
        // other sentence is flagged for review.
        Assert.Equal((2, 1, 1, 50.0), (analysis.ContentSentenceCount, analysis.BackedSentenceCount, analysis.ReviewRecommendedCount, analysis.CoveragePercent));
    }

    [Fact]
    public void LetterheadDocxHoldsPracticeLinesTitleBodyAndTheLogoWhenItExists()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var logo = Path.Combine(dir, "logo.png");
        // The logo file only has to exist, because the test checks that it is packaged and
        // referenced, not how it renders.
        File.WriteAllBytes(logo, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R', 0, 0, 0, 40, 0, 0, 0, 20]);
        var report = new LocalDesktopGeneratedReport { Title = "Verlaufsbericht", ClientName = "A. B.", Chiffre = "X1", Body = "## Befund\nSchlaf **deutlich** gebessert [cf-2b].", IsApproved = true, ApprovedBy = "Dr. Roth" };
        var settings = new DesktopUiSettings(TherapistName: "Dr. Roth", PracticeAddress: "Hauptstr. 1\n12345 Musterstadt", PracticeLanrBsnr: "123456789");

        // Each call overwrites the same out.docx. It returns the header and body XML as one
        // string, plus the package entry names joined by commas.
        string[] Export(DesktopUiSettings s)
        {
            var path = Path.Combine(dir, "out.docx");
            PracticeLetterheadDocxService.SaveToFile(report, s, path);
            using var zip = ZipFile.OpenRead(path);
            var text = string.Concat(new[] { "word/header1.xml", "word/document.xml" }.Select(n => new StreamReader(zip.GetEntry(n)!.Open()).ReadToEnd()));
            return [text, string.Join(",", zip.Entries.Select(e => e.FullName))];
        }

        // The with-expression copies the settings and changes only the logo path, so the two
        // exports differ in that one setting.
        var (plain, withLogo) = (Export(settings), Export(settings with { PracticeLogoPath = logo }));
        foreach (var part in new[] { "Dr. Roth", "12345 Musterstadt", "LANR/BSNR: 123456789", "Verlaufsbericht", "Chiffre: X1", "Befund", "deutlich", "freigegeben durch Dr. Roth" })
            Assert.Contains(part, plain[0]);
        // Citation markers do not reach the letterhead document.
        Assert.DoesNotContain("cf-2b", plain[0]);
        // Without a logo path, no logo entry is added to the package.
        Assert.DoesNotContain("media/logo", plain[1]);
        Assert.Contains("word/media/logo.png", withLogo[1]);
        // The body or header refers to the packaged image through the relationship id rIdLogo.
        Assert.Contains("r:embed=\"rIdLogo\"", withLogo[0]);
    }

    [Fact]
    public async Task WatchSideloadRefusesBlankEndpointOrCodeAndAnInstallWithoutApk()
    {
        var service = new WatchAdbSideloadService();
        var results = new[]
        {
            (await service.PairWirelessWatchAsync(" ", "123456"), "Kopplungsadresse"),
            (await service.PairWirelessWatchAsync("127.0.0.1:37000", ""), "Kopplungscode"),
            (await service.ConnectWirelessWatchAsync(""), "Verbindungsadresse"),
            (await service.InstallWatchApksAsync("127.0.0.1:5555", null, " "), "Keine Watch-APK"),
        };
        // Blank or whitespace input is reported as Success false with an error that names the
        // missing field, rather than as an exception.
        Assert.All(results, r => Assert.True(!r.Item1.Success && r.Item1.Error.Contains(r.Item2), r.Item1.Error));
    }
}
