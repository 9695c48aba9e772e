/*
 * Handles two report actions of the main window. Approval first saves pending body edits and
 * settles on an approver name from the text box or the settings. It then asks the report
 * generation service to approve the selected report, writes the returned and locally built files
 * into a new timestamped folder under the vault exports directory, and lists them to the user. The
 * longitudinal action merges at least two selected stored reports through the same service using a
 * chosen template. It is guarded by the shared _isBusy flag, and afterwards it refreshes the lists
 * and selects the new report.
 */
using Microsoft.Win32;
using System.Diagnostics;
using PribeTro.Windows.Services;
using PribeTro.Windows.Models;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.IO;

namespace PribeTro.Windows;

public partial class MainWindow : Window
{

    private async void ApproveAndExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a selected report there is nothing to approve, so the method stops before any
        // edits are saved or buttons are disabled.
        if (_selectedReport == null)
        {
            MessageBox.Show("Bitte wählen Sie zuerst einen Bericht aus.", "Freigabe & Speichern");
            return;
        }

        // The save-edits handler runs before anything is approved or exported, reusing the same
        // sender and event arguments.
        SaveReportBodyEditsButton_Click(sender, e);

        // A typed name counts only if it has at least two characters after trimming; otherwise the
        // therapist name from settings is tried and shown in the text box, e.g. a typed " A "
        // trims to "A", length 1, so the settings name replaces it.
        var approverName = ApproverNameTextBox.Text.Trim();
        if (approverName.Length < 2)
        {
            approverName = _settings.TherapistName.Trim();
            ApproverNameTextBox.Text = approverName;
        }
        // If the settings name is also shorter than two characters, approval is refused and
        // nothing is sent or written.
        if (approverName.Length < 2)
        {
            MessageBox.Show(
                "Bitte hinterlegen Sie einmalig Ihren Namen unter „Einstellungen & Abo“ (oder unter „Prüfdetails & Freigabe-Name“), damit der Bericht fachlich freigegeben werden kann.",
                "Name für Freigabe erforderlich",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        try
        {
            ApproveAndExportButton.IsEnabled = false;
            SetFooter("Erstelle Word-Dokument (.docx), Praxissoftware-Datei (.bdt) und verschlüsseltes Archiv...");

            // The response supplies the report id, the Chiffre used as the prefix of every file
            // name, and the optional document contents written below.
            var response = await _reportGenerationService.ApproveAndExportReportAsync(_selectedReport, approverName, null, null);

            // The folder name joins local time to the second with an opaque id derived from the
            // report id, so repeated approvals of one report in different seconds land in separate
            // folders.
            var exportDir = Path.Combine(
                PortableStoragePaths.VaultExportsDir,
                $"{DateTime.Now:yyyyMMdd_HHmmss}_{PortableStoragePaths.ComputeSafeOpaqueFileId(response.ReportId)}");
            Directory.CreateDirectory(exportDir);

            var savedFiles = new List<string>();
            // The body comes from the editor, falling back to the stored report body when the
            // editor text is null; it feeds the locally built Word and PDF files.
            var body = ReportBodyEditorTextBox.Text ?? _selectedReport.Report.Body;
            var showCitations = ShowCitationsCheckBox?.IsChecked == true;

            var docxPath = Path.Combine(exportDir, response.Chiffre + "_Bericht.docx");
            // Word bytes from the service are preferred; only when they are null or empty is a
            // .docx built locally from the body and the citation setting.
            if (response.DocxBytes != null && response.DocxBytes.Length > 0)
            {
                File.WriteAllBytes(docxPath, response.DocxBytes);
                savedFiles.Add(Path.GetFileName(docxPath));
            }
            else
            {
                var docxBytes = _cleanOfficeSuite.ExportReportToDocx(_selectedReport.Report, body, showCitations);
                File.WriteAllBytes(docxPath, docxBytes);
                savedFiles.Add(Path.GetFileName(docxPath));
            }

            // A failing PDF export is swallowed so the other files still get written; the PDF is
            // then simply missing from the saved-file list shown to the user.
            try
            {
                var pdfBytes = _cleanOfficeSuite.ExportReportToPdf(_selectedReport.Report, body, showCitations, false);
                var pdfPath = Path.Combine(exportDir, response.Chiffre + "_Bericht_PDF-UA1.pdf");
                File.WriteAllBytes(pdfPath, pdfBytes);
                savedFiles.Add(Path.GetFileName(pdfPath));
            }
            catch
            {
            }

            // The practice-software, provenance and secure files are each written only when the
            // service returned non-blank text, so absent artifacts leave no empty files behind.
            if (!string.IsNullOrWhiteSpace(response.BdtText))
            {
                var bdtPath = Path.Combine(exportDir, response.Chiffre + "_Praxissoftware.bdt");
                File.WriteAllText(bdtPath, response.BdtText);
                savedFiles.Add(Path.GetFileName(bdtPath));
            }

            if (!string.IsNullOrWhiteSpace(response.ProvenanceJson))
            {
                var provenancePath = Path.Combine(exportDir, response.Chiffre + "_Pruefnachweis.json");
                File.WriteAllText(provenancePath, response.ProvenanceJson);
                savedFiles.Add(Path.GetFileName(provenancePath));
            }

            if (!string.IsNullOrWhiteSpace(response.PsxSecureV3Json))
            {
                var securePath = Path.Combine(exportDir, response.Chiffre + "_Secure.psxsecure");
                File.WriteAllText(securePath, response.PsxSecureV3Json);
                savedFiles.Add(Path.GetFileName(securePath));
            }

            RefreshLocalLists();
            SetFooter($"Bericht freigegeben ({response.Chiffre}) und gespeichert.");

            // The dialog lists only the file names actually written, one per bullet line, and
            // offers to open the folder in Explorer.
            var answer = MessageBox.Show(
                $"Ihr Bericht wurde fachlich freigegeben (Chiffre {response.Chiffre}).\n\nGespeicherte Dateien:\n• {string.Join("\n• ", savedFiles)}\n\nMöchten Sie den Export-Ordner jetzt direkt öffnen?",
                "Freigabe & Export erfolgreich",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo("explorer.exe", exportDir) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure, from the approval call or from writing files, ends here; files already
            // written to the export folder stay in place.
            MessageBox.Show(ex.Message, "Freigabe / Speichern fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The status UI is reapplied only when a status object exists.
            if (_dradeVioStatus != null)
                ApplyDradeVioStatusUi(_dradeVioStatus);
        }
    }

    private async void CreateLongitudinalReportButton_Click(object sender, RoutedEventArgs e)
    {
        // A second click while a merge is running is ignored; the flag is cleared again in the
        // finally block.
        if (_isBusy)
            return;
        // Multi-selected cards are reduced to their stored reports in selection order, and at
        // least two are required.
        var selectedReports = GeneratedReportsListBox.SelectedItems.OfType<ReportCardViewModel>().Select(x => x.Stored).ToList();
        if (selectedReports.Count < 2)
        {
            MessageBox.Show(
                "Bitte markieren Sie mindestens 2 Berichte (z. B. mit Strg+Klick oder Strg+A), um einen Längsschnittbericht zu erstellen.",
                "Längsschnittbericht",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        // With no combo item chosen, or one without a tag or content, the conversion-request
        // template key and label serve as defaults.
        var selectedItem = LongitudinalTemplateComboBox?.SelectedItem as ComboBoxItem;
        var templateKey = selectedItem?.Tag?.ToString() ?? "umwandlungsantrag_kzt_lzt_de";
        var templateLabel = selectedItem?.Content?.ToString() ?? "Umwandlungsantrag KZT → LZT";

        try
        {
            _isBusy = true;
            CreateLongitudinalReportButton.IsEnabled = false;

            // Progress is created here on the UI thread, so the service's progress messages are
            // posted back to that thread before reaching SetFooter.
            var progress = new Progress<string>(SetFooter);
            var created = await _reportGenerationService.GenerateLongitudinalReportAsync(
                selectedReports, templateKey, templateLabel, progress: progress);

            RefreshLocalLists();
            SelectReportSegment(showPending: false);

            // Select the created item in list
            var createdCard = GeneratedReportsListBox.Items.OfType<ReportCardViewModel>()
                .FirstOrDefault(x => string.Equals(x.Stored.Report.ReportId, created.Report.ReportId, StringComparison.Ordinal));
            // The new report is matched by an exact ordinal id comparison; if the refreshed list
            // has no such card, the selection is left unchanged.
            if (createdCard != null)
                GeneratedReportsListBox.SelectedItem = createdCard;

            SetFooter($"Längsschnittbericht '{templateLabel}' aus {selectedReports.Count} Sitzungen erstellt.");
        }
        catch (Exception ex)
        {
            // Failures appear both in the footer and in a dialog, and the finally block still
            // re-enables the button and clears the busy flag.
            SetFooter($"Längsschnittbericht fehlgeschlagen: {ex.Message}");
            MessageBox.Show(
                $"Der Längsschnittbericht konnte nicht erstellt werden:\n\n{ex.Message}",
                "Längsschnittbericht",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            CreateLongitudinalReportButton.IsEnabled = true;
            _isBusy = false;
        }
    }

}
