/*
 * Builds a one-page A4 consent form as PDF bytes without any PDF library. GenerateConsentPdfBytes
 * writes drawing and text operators into a single StringBuilder, walking a y cursor from the top
 * of the page downward. Small helpers emit colour, rectangle, line and text operators, and
 * WrapText with DrawParagraph lays out body text. BuildSinglePagePdf then wraps that content
 * stream in a fixed six-object PDF with an xref table. WriteConsentPdfToFile saves the same bytes
 * to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PribeTro.Windows.Services;

/// <summary>
/// Generates the local-first patient informed-consent notice as a single-page PDF without third-party dependencies.
/// Includes explicit clauses regarding offline processing, DSGVO, §203 StGB, and therapist documentation duties.
/// </summary>
public static class PatientConsentPdfGenerator
{
    /// <summary>
    /// A4 page size in PDF points (1/72 inch). The PDF origin is the bottom-left corner, so a
    /// larger y value sits higher on the page.
    /// </summary>
    private const double PageWidth = 595.28;
    private const double PageHeight = 841.89;
    private const double MarginX = 48;

    /// <summary>
    /// BuildSinglePagePdf calls Encoding.GetEncoding(1252), which .NET 8 only provides after the
    /// code-pages provider is registered.
    /// </summary>
    static PatientConsentPdfGenerator()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Sections are laid out by lowering y after each element. Moving or resizing one block shifts
    /// everything below it, except the footer, which has a fixed y.
    /// </summary>
    public static byte[] GenerateConsentPdfBytes(string? practiceOrTherapistName = null)
    {
        // A blank or missing name prints an underscore line, so the form can be filled in by hand.
        string therapistLine = string.IsNullOrWhiteSpace(practiceOrTherapistName)
            ? "____________________________________________________________"
            : practiceOrTherapistName.Trim();

        var stream = new StringBuilder();

        // Top accent bar
        SetFillColor(0.0, 0.443, 0.89, stream);
        // Starts at y 831.89 with height 10, so the bar runs flush to the top edge.
        FillRect(0, PageHeight - 10.0, PageWidth, 10.0, stream);

        // Letterhead header
        double y = PageHeight - 46.0;
        SetFillColor(0.91, 0.949, 0.988, stream);
        // The rectangle starts 4 points below the text baseline and is 18 points tall, so it sits
        // behind the badge text drawn at y + 1.5.
        FillRect(MarginX, y - 4, 232, 18, stream);
        SetFillColor(0.0, 0.376, 0.753, stream);
        AppendText(FontBold, 8.5, MarginX + 8, y + 1.5, "100 % LOKAL  ·  OHNE INTERNET  ·  PRIVAT", stream);

        y -= 30.0;
        SetFillColor(0.114, 0.114, 0.122, stream);
        AppendText(FontBold, 18.5, MarginX, y, "Einwilligung zur lokalen Gesprächsaufzeichnung", stream);
        y -= 18;
        SetFillColor(82.0 / 255.0, 88.0 / 255.0, 102.0 / 255.0, stream);
        AppendText(FontRegular, 10.5, MarginX, y, "Für Ihre psychotherapeutische Behandlung – einfach, transparent und geschützt", stream);

        y -= 20.0;
        SetFillColor(0.114, 0.114, 0.122, stream);
        AppendText(FontBold, 9.5, MarginX, y, "Praxis / Behandelnde Person: ", stream);
        // The value starts 148 points right of the margin, leaving room for the bold label.
        AppendText(FontRegular, 9.5, MarginX + 148, y, therapistLine, stream);

        y -= 10;
        SetStrokeColor(0.85, 0.87, 0.9, stream);
        DrawLine(MarginX, y, PageWidth - MarginX, y, 0.8, stream);

        // Intro card block
        y -= 14;
        SetFillColor(245.0 / 255.0, 247.0 / 255.0, 250.0 / 255.0, stream);
        // The card is a fixed 46 points tall and is drawn downward from y. The 3.5-point strip
        // drawn next is its left accent.
        FillRect(MarginX, y - 46, PageWidth - 2 * MarginX, 46.0, stream);
        SetFillColor(0.0, 0.443, 0.89, stream);
        FillRect(MarginX, y - 46, 3.5, 46.0, stream);
        SetFillColor(0.15, 0.18, 0.24, stream);
        // The returned y is discarded, so the card keeps its 46-point height however many lines
        // the text wraps to.
        DrawParagraph(FontRegular, 9.8, MarginX + 14, y - 15, 86, 13.5,
            "Liebe Patientin, lieber Patient, während unseres Gesprächs möchte ich ganz bei Ihnen sein, statt ständig Notizen zu tippen. Mit Ihrer Zustimmung nutzen wir dafür eine rein lokale Spracherkennung direkt auf unseren geschützten Praxisgeräten.",
            stream);

        // 64 = the 46-point card plus an 18-point gap before the first clause.
        y -= 64.0;

        // Clauses
        Clause(
            "1. 100 % lokal und privat – nichts geht ins Internet",
            "Die Sprachaufnahme und die Umwandlung in Text erfolgen ausschließlich lokal auf den verschlüsselten Geräten dieser Praxis. Es gibt keine Cloud, keine Internetübertragung, keine Weitergabe an externe Anbieter und kein KI-Training mit Ihren Daten. Alle Angaben unterliegen uneingeschränkt der gesetzlichen Schweigepflicht (§ 203 StGB).",
            ref y, stream);

        Clause(
            "2. Wofür das Transkript verwendet wird",
            "Der automatisch erstellte Text dient ausschließlich als unverbindlicher Arbeitsentwurf für Ihre interne Behandlungsdokumentation (z. B. Sitzungsnotizen und gesetzlich vorgesehene Berichte nach § 630f BGB). Die Software stellt keine Diagnosen und trifft keine Entscheidungen – ich prüfe, bearbeite und verantworte jede Notiz persönlich. Die Audiodatei wird ausschließlich zur Texterstellung genutzt.",
            ref y, stream);

        Clause(
            "3. Freiwilligkeit & jederzeitiger Widerruf ohne Nachteile",
            "Ihre Einwilligung ist vollkommen freiwillig (Rechtsgrundlage: § 201 StGB, Art. 6 Abs. 1 lit. a & Art. 9 Abs. 2 lit. a DSGVO). Sie können sie jederzeit – auch spontan mitten im Gespräch – formlos für die Zukunft widerrufen (Art. 7 Abs. 3 DSGVO). Wenn Sie nicht zustimmen oder widerrufen, entstehen Ihnen keinerlei Nachteile für Ihre Behandlung.",
            ref y, stream);

        Clause(
            "4. Aufbewahrung & Ihre Rechte",
            "Die daraus erstellte Behandlungsdokumentation wird entsprechend den gesetzlichen Vorgaben in Ihrer geschützten Patientenakte aufbewahrt (§ 630f BGB, regulär 10 Jahre). Sie haben jederzeit das Recht auf Auskunft, Berichtigung sowie Löschung nicht mehr erforderlicher Daten im Rahmen der DSGVO.",
            ref y, stream);

        y -= 4;

        // Consent checkbox area card
        double cardTop = y;
        double cardTargetHeight = 196.0;
        // The card aims to be 196 points tall, but its bottom is clamped at 56 so it stays above
        // the footer at y 30. For example, with cardTop 230 the bottom becomes max(56, 34) = 56
        // and the height 174.
        double cardBottom = Math.Max(56.0, cardTop - cardTargetHeight);
        SetFillColor(249.0 / 255.0, 250.0 / 255.0, 252.0 / 255.0, stream);
        FillRect(MarginX, cardBottom, PageWidth - 2 * MarginX, (cardTop - cardBottom), stream);
        SetStrokeColor(0.78, 0.82, 0.88, stream);
        StrokeRect(MarginX, cardBottom, PageWidth - 2 * MarginX, (cardTop - cardBottom), 0.9, stream);

        // The checkbox rows and signature rows are positioned from the card top, not its bottom.
        double checkboxY = cardTop - 18.0;
        SetFillColor(0.114, 0.114, 0.122, stream);
        AppendText(FontBold, 10.5, MarginX + 14, checkboxY, "Einverständniserklärung", stream);

        checkboxY -= 19.0;
        // Checkbox square
        SetStrokeColor(0.25, 0.3, 0.38, stream);
        // The 10×10 box starts 1.5 points below the baseline so it lines up with the text beside
        // it.
        StrokeRect(MarginX + 14, checkboxY - 1.5, 10, 10, 0.9, stream);
        SetFillColor(0.15, 0.18, 0.24, stream);
        AppendText(FontBold, 9.5, MarginX + 30, checkboxY + 0.5, "Ja, ich bin damit einverstanden, dass meine Therapiesitzungen rein lokal zur", stream);
        checkboxY -= 13.0;
        AppendText(FontBold, 9.5, MarginX + 30, checkboxY + 0.5, "Dokumentationsunterstützung aufgezeichnet und in Text umgewandelt werden.", stream);
        checkboxY -= 20.0;

        // Second checkbox: copy of this declaration
        StrokeRect(MarginX + 14, checkboxY - 1.5, 10, 10, 0.9, stream);
        AppendText(FontRegular, 9.3, MarginX + 30, checkboxY + 0.5, "Ich habe eine Kopie dieser Erklärung erhalten / kann jederzeit eine Kopie anfordern.", stream);
        checkboxY -= 30.0;

        // Signature area
        SetFillColor(0.32, 0.35, 0.41, stream);
        AppendText(FontRegular, 8.8, MarginX + 14, checkboxY + 12, "Vor- und Nachname (Patient:in)", stream);
        AppendText(FontRegular, 8.8, MarginX + 300, checkboxY + 12, "Geburtsdatum (optional)", stream);
        SetStrokeColor(0.55, 0.6, 0.68, stream);
        // The patient-name line ends at x 326, before the second column begins at MarginX + 300 =
        // 348.
        DrawLine(MarginX + 14, checkboxY, 326, checkboxY, 0.7, stream);
        DrawLine(MarginX + 300, checkboxY, PageWidth - MarginX - 14, checkboxY, 0.7, stream);

        checkboxY -= 44.0;
        AppendText(FontRegular, 8.8, MarginX + 14, checkboxY + 12, "Ort, Datum", stream);
        AppendText(FontRegular, 8.8, MarginX + 210, checkboxY + 12, "Unterschrift Patient:in (bzw. Sorgeberechtigte bei Minderjährigen)", stream);
        // The line ends at x 236, before the signature column starts at MarginX + 210 = 258.
        DrawLine(MarginX + 14, checkboxY, 236, checkboxY, 0.7, stream);
        DrawLine(MarginX + 210, checkboxY, PageWidth - MarginX - 14, checkboxY, 0.7, stream);

        checkboxY -= 20.0;
        SetFillColor(0.45, 0.49, 0.56, stream);
        AppendText(FontRegular, 8.0, MarginX + 14, checkboxY, "Hinweis: Ein Widerruf ist jederzeit mündlich oder schriftlich möglich und wird in der Akte vermerkt.", stream);

        // Footer
        SetFillColor(0.5, 0.54, 0.6, stream);
        // The footer uses an absolute y of 30, independent of the cursor above.
        AppendText(FontRegular, 8.0, MarginX, 30, "Vertrauliche Praxisunterlage · Verbleibt in Ihrer Patientenakte (§ 630f BGB) · Lokale Verarbeitung ohne Cloud (PribeTro)", stream);

        return BuildSinglePagePdf(stream.ToString());
    }

    public static string WriteConsentPdfToFile(string outputPath, string? practiceOrTherapistName = null)
    {
        string directory = Path.GetDirectoryName(outputPath) ?? "";
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        File.WriteAllBytes(outputPath, GenerateConsentPdfBytes(practiceOrTherapistName));
        return outputPath;
    }

    /// <summary>
    /// Object numbers are hard-wired: 1 catalog, 2 page tree, 3 page, 4 and 5 fonts (F1 and F2), 6
    /// content stream. Changing a reference here requires matching changes elsewhere in this
    /// method.
    /// </summary>
    private static byte[] BuildSinglePagePdf(string contentStreamText)
    {
        // Code page 1252 matches the WinAnsiEncoding declared on both fonts, so umlauts and ß land
        // on the right glyphs. Characters outside 1252 fall back to '?' under the default encoder.
        byte[] contentBytes = Encoding.GetEncoding(1252).GetBytes(contentStreamText);

        // Entry 0 stands in for the free object 0, so offsets[i] holds the byte offset of object
        // i.
        var offsets = new List<long> { 0 };
        using var ms = new MemoryStream();

        void WriteAscii(string s)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(s);
            ms.Write(bytes, 0, bytes.Length);
        }

        void WriteObj(int id, string body)
        {
            // The position is recorded before the "n 0 obj" header, because xref entries must
            // point at that header.
            offsets.Add(ms.Position);
            WriteAscii($"{id} 0 obj\n{body}\nendobj\n");
        }

        WriteAscii("%PDF-1.4\n%");
        // Written with ms.Write rather than WriteAscii, because ASCII encoding would turn bytes
        // above 127 into '?'.
        ms.Write(new byte[] { 0xE2, 0xE3, 0xCF, 0xD3, 0x0A }, 0, 5);

        WriteObj(1, "<< /Type /Catalog /Pages 2 0 R >>");
        WriteObj(2, "<< /Type /Pages /Kids [3 0 R] /Count 1 >>");
        WriteObj(3, string.Format(CultureInfo.InvariantCulture,
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.##} {1:0.##}] /Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>",
            PageWidth, PageHeight));
        WriteObj(4, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
        WriteObj(5, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");

        // Object 6 is written by hand because its body is raw 1252 bytes that must not pass
        // through the ASCII encoder. /Length counts bytes, not characters.
        offsets.Add(ms.Position);
        WriteAscii($"6 0 obj\n<< /Length {contentBytes.Length} >>\nstream\n");
        ms.Write(contentBytes, 0, contentBytes.Length);
        WriteAscii("\nendstream\nendobj\n");

        long xrefOffset = ms.Position;
        // With six objects, offsets.Count is 7, giving entries for objects 0 through 6.
        WriteAscii($"xref\n0 {offsets.Count}\n");
        WriteAscii("0000000000 65535 f \n");
        for (int i = 1; i < offsets.Count; i++)
        {
            // Each entry is a ten-digit zero-padded offset, generation 00000 and "n", ending in
            // space plus newline, so every entry is exactly 20 bytes.
            WriteAscii($"{offsets[i]:0000000000} 00000 n \n");
        }

        // startxref holds the byte offset of the "xref" keyword, which is captured before the
        // table is written.
        WriteAscii($"trailer\n<< /Size {offsets.Count} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");
        return ms.ToArray();
    }

    private const string FontRegular = "F1";
    private const string FontBold = "F2";

    /// <summary>
    /// Backslash and parentheses would end or corrupt a PDF literal string, so they are escaped;
    /// for example "(a)" becomes "\(a\)". Line breaks become spaces because each call emits a
    /// single Tj. Dashes and typographic quotes are reduced to ASCII.
    /// </summary>
    private static string EscapePdfWinAnsi(string input)
    {
        var builder = new StringBuilder(input.Length + 16);
        foreach (char ch in input)
        {
            switch (ch)
            {
                case '\\': builder.Append("\\\\"); break;
                case '(': builder.Append("\\("); break;
                case ')': builder.Append("\\)"); break;
                case '\n':
                case '\r': builder.Append(' '); break;
                case '–': builder.Append("-"); break;
                case '—': builder.Append("-"); break;
                case '“':
                case '”':
                case '„': builder.Append("\""); break;
                case '’':
                    builder.Append('\'');
                    break;
                default:
                    builder.Append(ch);
                    break;
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Greedy wrap on spaces. For example, with maxChars 10, "aaaa bbbb cc" gives "aaaa bbbb" (9
    /// characters), since adding " cc" would make 12. A word longer than maxChars is never split
    /// and gets its own overlong line. Empty input yields nothing.
    /// </summary>
    private static IEnumerable<string> WrapText(string text, int maxChars)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var line = new StringBuilder();
        foreach (string word in words)
        {
            if (line.Length > 0 && line.Length + 1 + word.Length > maxChars)
            {
                yield return line.ToString();
                line.Clear();
            }

            if (line.Length > 0) line.Append(' ');
            line.Append(word);
        }

        if (line.Length > 0)
        {
            yield return line.ToString();
        }
    }

    private static void SetFillColor(double r, double g, double b, StringBuilder stream)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Lowercase rg sets the fill colour used for text and filled rectangles. SetStrokeColor's
        // uppercase RG affects lines and outlines only.
        stream.AppendFormat(inv, "{0:0.###} {1:0.###} {2:0.###} rg\n", r, g, b);
    }

    private static void SetStrokeColor(double r, double g, double b, StringBuilder stream)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        stream.AppendFormat(inv, "{0:0.###} {1:0.###} {2:0.###} RG\n", r, g, b);
    }

    private static void FillRect(double x, double y, double w, double h, StringBuilder stream)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The invariant culture keeps '.' as the decimal separator, which PDF number syntax
        // requires in every locale.
        stream.AppendFormat(inv, "{0:0.##} {1:0.##} {2:0.##} {3:0.##} re f\n", x, y, w, h);
    }

    private static void StrokeRect(double x, double y, double w, double h, double lw, StringBuilder stream)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        // The line width set by "w" persists in the graphics state for later strokes, until
        // another StrokeRect or DrawLine sets it again.
        stream.AppendFormat(inv, "{0:0.##} w {1:0.##} {2:0.##} {3:0.##} {4:0.##} re S\n", lw, x, y, w, h);
    }

    private static void DrawLine(double x1, double y1, double x2, double y2, double lw, StringBuilder stream)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        stream.AppendFormat(inv, "{0:0.##} w {1:0.##} {2:0.##} m {3:0.##} {4:0.##} l S\n", lw, x1, y1, x2, y2);
    }

    /// <summary>
    /// Tm sets an absolute text matrix inside its own BT/ET pair, so each call positions itself
    /// independently of earlier text.
    /// </summary>
    private static void AppendText(string fontKey, double size, double x, double y, string text, StringBuilder stream)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        stream.Append("BT\n");
        stream.AppendFormat(inv, "/{0} {1:0.##} Tf\n", fontKey, size);
        stream.AppendFormat(inv, "1 0 0 1 {0:0.##} {1:0.##} Tm\n", x, y);
        stream.Append('(').Append(EscapePdfWinAnsi(text)).Append(") Tj\n");
        stream.Append("ET\n");
    }

    /// <summary>
    /// Returns the baseline for the next line, startY minus lines × leading. For example, three
    /// lines from 100 with leading 13.2 return 60.4.
    /// </summary>
    private static double DrawParagraph(string fontKey, double size, double x, double startY, int maxChars, double leading, string text, StringBuilder stream)
    {
        double yPos = startY;
        foreach (string line in WrapText(text, maxChars))
        {
            AppendText(fontKey, size, x, yPos, line, stream);
            yPos -= leading;
        }
        return yPos;
    }

    /// <summary>
    /// Moves the caller's y through ref: 15 points for the heading, 13.2 per body line, then a
    /// 9-point gap. A four-line body therefore consumes 15 + 52.8 + 9 = 76.8 points.
    /// </summary>
    private static void Clause(string heading, string body, ref double y, StringBuilder stream)
    {
        SetFillColor(0.0, 0.376, 0.753, stream);
        AppendText(FontBold, 10.8, MarginX, y, heading, stream);
        y -= 15;

        SetFillColor(0.2, 0.23, 0.28, stream);
        y = DrawParagraph(FontRegular, 9.6, MarginX, y, 92, 13.2, body, stream);
        y -= 9;
    }
}
