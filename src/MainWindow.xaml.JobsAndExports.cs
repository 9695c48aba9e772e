/*
 * Moves report jobs through the desktop window: it pulls them from the connected phone into a
 * local inbox, checks how complete they are, turns them into reports, and lets the clinician edit
 * and export those reports. Pulled jobs are saved through the inbox service and acknowledged to
 * the phone. Processing reads them back from the inbox, deletes the ones the batch completed,
 * acknowledges those, and sends generated reports and queued outbox results to the phone while it
 * is connected. The _isPollingJobs and _isBusy flags keep a pull and a processing run from
 * overlapping. _selectedReport is the shared input for saving and for every export, and the
 * exports read the editor boxes directly, so unsaved edits reach the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QRCoder;
using Microsoft.Win32;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Polls the phone for new jobs. With silentWhenEmpty set, it stays quiet about an empty poll,
    /// a missing connection or an error, and only writes the footer when jobs actually arrive.
    /// </summary>
    private async Task PullAndOptionallyProcessJobsAsync(bool silentWhenEmpty = false)
    {
        // A pull already running, or a processing run, makes this call a no-op rather than
        // queueing it.
        if (_isPollingJobs || _isBusy)
        {
            return;
        }

        if (!_syncServer.IsConnected)
        {
            if (!silentWhenEmpty)
            {
                SetFooter("Kein Smartphone verbunden – öffnen Sie PribeTro auf Ihrem Handy.");
            }

            return;
        }

        // Set before the first await, so a second call arriving while the pull is in flight
        // returns at the guard above.
        _isPollingJobs = true;
        try
        {
            if (!silentWhenEmpty)
            {
                SetFooter("Prüfe neue Aufträge von Ihrem Smartphone...");
            }

            var jobs = await _syncServer.PullGenerationJobsAsync();
            if (jobs.Count > 0)
            {
                var ackIds = new List<string>(jobs.Count);
                foreach (var job in jobs)
                {
                    // A job without a RequestId cannot be acknowledged or matched later, so it is
                    // neither saved nor acknowledged.
                    if (string.IsNullOrWhiteSpace(job.RequestId))
                    {
                        continue;
                    }

                    // Saving comes before the acknowledgement, so a job the phone considers handed
                    // over already exists in the local inbox.
                    _inboxService.SaveJob(job);
                    ackIds.Add(job.RequestId);
                }

                // Quittung nur senden, wenn die Verbindung noch steht.
                if (ackIds.Count > 0 && _syncServer.IsConnected)
                {
                    // A failed acknowledgement is swallowed so it cannot abort the pull; the jobs
                    // are already saved and the lists are still refreshed below.
                    try
                    {
                        await _syncServer.AckGenerationJobsAsync(ackIds);
                    }
                    catch
                    {
                    }
                }

                RefreshLocalLists();
                // Switches the report area to the pending-jobs segment and preselects the first
                // job, so the preflight and process buttons have a target.
                SelectReportSegment(true);
                if (PendingJobsListBox.Items.Count > 0)
                {
                    PendingJobsListBox.SelectedIndex = 0;
                }

                // Neue Aufträge: den Bereich "Berichte" direkt zeigen (statt unter "Start" zu verschwinden).
                if (_activeNav == "home" && GuidedWizardCard.Visibility != Visibility.Visible)
                {
                    SelectNav("reports");
                }

                SetFooter($"✓ {ackIds.Count} neuer Auftrag von {_syncServer.ConnectedDeviceName} empfangen.");
                // Auto-processing needs three things: the setting must be on, the cached status
                // must report IsReady (a null status counts as not ready), and the license state
                // must be entitled.
                if (_settings.AutoProcessPulledJobs && (_dradeVioStatus?.IsReady ?? false) && _licenseService.GetCurrentState().IsActive)
                {
                    // Clears the polling flag before the long processing run, since the finally
                    // below would only clear it afterwards. Processing guards itself with _isBusy,
                    // not this flag.
                    _isPollingJobs = false;
                    await ProcessPendingJobsAsync(onlySelectedJob: false);
                }
            }
            else
            {
                // Queued outbox results are only delivered on a poll that brought no new jobs.
                // Only the IDs the phone reports as delivered are removed, so undelivered results
                // stay queued for the next round.
                var pendingResults = _outboxService.LoadResults();
                if (pendingResults.Count > 0 && _syncServer.IsConnected)
                {
                    var deliveredIds = await _syncServer.DeliverSessionSummaryResultsAsync(pendingResults.Select(x => x.Result));
                    _outboxService.DeleteByRequestIds(deliveredIds);
                }

                if (!silentWhenEmpty)
                {
                    SetFooter("Aktuell keine neuen Aufträge auf dem Smartphone.");
                }
            }
        }
        catch (Exception ex)
        {
            // With silentWhenEmpty set, errors are dropped entirely and the next poll simply tries
            // again.
            if (!silentWhenEmpty)
            {
                SetFooter($"Verbindungshinweis: {ex.Message}");
            }
        }
        finally
        {
            // Runs on every path, including the early clear before auto-processing, so the flag
            // can never stay stuck on after an exception.
            _isPollingJobs = false;
        }
    }

    /// <summary>
    /// Runs a completeness check on one pending job and shows the result in the preflight box. It
    /// does not generate a report or change the inbox.
    /// </summary>
    private async void PreflightJobButton_Click(object sender, RoutedEventArgs e)
    {
        // Prefers the job selected in the list and falls back to the job shown in the preview, so
        // a job that is previewed but not selected can still be checked.
        var stored = (PendingJobsListBox.SelectedItem as PendingJobCardViewModel)?.Stored
            ?? _selectedPendingJob;
        if (stored is null)
        {
            MessageBox.Show("Bitte wählen Sie links zuerst einen Auftrag aus.", "Vollständigkeit prüfen");
            return;
        }

        // The template ID is null when nothing in the combo box is selected; it is passed on as
        // is.
        var templateId = (NomaTemplateComboBox.SelectedItem as DradeVioTemplateDescriptor)?.TemplateId;
        try
        {
            PreflightJobButton.IsEnabled = false;
            GenerationProgressBar.Visibility = Visibility.Visible;
            SetFooter("Prüfe Vollständigkeit der Sitzungsdaten...");

            // The awaited call runs on the UI context, so the UI elements can be set directly
            // afterwards.
            var preflight = await _reportGenerationService.RunPreflightForJobAsync(stored.Job, templateId);

            var lines = new List<string>
            {
                $"Vollständigkeit: {preflight.ReadinessScorePct:0} % ({preflight.CanonicalFactCount} erfasste Sitzungsangaben aus {preflight.FragmentsReceived} Fragmenten)",
                "Abgedeckt: " + (preflight.CoveredSections.Count == 0 ? "–" : string.Join(", ", preflight.CoveredSections)),
                "Noch offen: " + (preflight.MissingSections.Count == 0 ? "Alles vorhanden" : string.Join(", ", preflight.MissingSections))
            };
            if (preflight.Contradictions.Count > 0)
            {
                lines.Add("Hinweise / Widersprüche: " + string.Join("; ", preflight.Contradictions));
            }

            if (preflight.ClinicianQuestions.Count > 0)
            {
                // Only the first three questions are listed, so the box stays short even when the
                // check returns many.
                lines.Add("Optionale Rückfragen: " + string.Join(" · ", preflight.ClinicianQuestions.Take(3)));
            }

            PreflightSummaryText.Text = string.Join(Environment.NewLine, lines);
            PreflightSummaryBox.Visibility = Visibility.Visible;
            SetFooter($"Vollständigkeitsprüfung abgeschlossen ({preflight.ReadinessScorePct:0} %).");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Prüfung nicht möglich", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            GenerationProgressBar.Visibility = Visibility.Collapsed;
            // The button is re-enabled only when the cached status is present and ready, not just
            // restored to its earlier state.
            PreflightJobButton.IsEnabled = _dradeVioStatus?.IsReady ?? false;
        }
    }

    private async void ProcessJobsDradeVioButton_Click(object sender, RoutedEventArgs e)
    {
        // Was im Fenster ausgewählt ist, wirklich verarbeiten.
        await ProcessPendingJobsAsync(onlySelectedJob: true);
    }

    /// <summary>
    /// Generates reports for inbox jobs. With onlySelectedJob set, it uses the list selection, the
    /// chosen template and the supplemental notes; otherwise it processes every inbox job with no
    /// template and no notes.
    /// </summary>
    private async Task ProcessPendingJobsAsync(bool onlySelectedJob)
    {
        if (_isBusy)
        {
            return;
        }

        // Jobs are read fresh from the inbox rather than from the list, so files removed since the
        // last refresh are not processed.
        var jobs = _inboxService.LoadJobs();
        if (jobs.Count == 0)
        {
            SetFooter("Es liegen aktuell keine offenen Aufträge vor.");
            return;
        }

        IReadOnlyList<StoredDesktopGenerationJob> targetJobs;
        if (onlySelectedJob)
        {
            // Several jobs can be selected at once. Their RequestIds are collected with ordinal
            // comparison, matching the exact IDs stored in the inbox.
            var selectedIds = PendingJobsListBox.SelectedItems
                .OfType<PendingJobCardViewModel>()
                .Select(x => x.Stored.RequestId)
                .ToHashSet(StringComparer.Ordinal);

            // Falls auf dem Vorschau-Auftrag geklickt wurde, ist er evtl. nicht selektiert.
            if (selectedIds.Count == 0 && _selectedPendingJob is not null)
            {
                selectedIds.Add(_selectedPendingJob.RequestId);
            }

            // Example: the inbox holds A, B and C and B is selected, so only B runs. If nothing is
            // selected and no job is previewed, all three run.
            targetJobs = selectedIds.Count > 0
                ? jobs.Where(j => selectedIds.Contains(j.RequestId)).ToList()
                : jobs;
        }
        else
        {
            targetJobs = jobs;
        }

        // If the selected IDs match no inbox job, for instance because the job was already
        // deleted, the run widens to all inbox jobs instead of doing nothing.
        if (targetJobs.Count == 0)
        {
            targetJobs = jobs;
        }

        var selectedTemplateId = onlySelectedJob
            ? (NomaTemplateComboBox.SelectedItem as DradeVioTemplateDescriptor)?.TemplateId
            : null;

        // Ergänzende Sitzungsdaten/Befunde, die direkt im Prüffenster eingegeben wurden,
        // in den Auftrag übernehmen.
        var supplementalNotes = onlySelectedJob
            ? (PreflightSupplementalNotesTextBox?.Text ?? string.Empty).Trim()
            : string.Empty;
        // Notes are appended after a blank line to each target job's in-memory TherapistNotes, or
        // become the notes when there were none. The inbox files are not rewritten here. A run
        // widened to all inbox jobs takes no notes, as they belong to one session.
        if (!string.IsNullOrWhiteSpace(supplementalNotes) && !ReferenceEquals(targetJobs, jobs))
        {
            foreach (var t in targetJobs)
            {
                t.Job.TherapistNotes = string.IsNullOrWhiteSpace(t.Job.TherapistNotes)
                    ? supplementalNotes
                    : $"{t.Job.TherapistNotes}\n\n{supplementalNotes}";
            }
        }

        // The busy flag and the disabled button block a second run and a concurrent poll until the
        // finally below.
        _isBusy = true;
        ProcessJobsButton.IsEnabled = false;
        GenerationProgressBar.Visibility = Visibility.Visible;

        try
        {
            // Progress captures the UI synchronization context when it is created, so status texts
            // reported from the service land on the footer safely.
            var progress = new Progress<string>(SetFooter);
            var batch = await _reportGenerationService.ProcessAllPendingJobsAsync(targetJobs, progress, default, selectedTemplateId);

            // Only jobs the batch reports as completed are removed from the inbox. Failed jobs
            // keep their files and are retried on the next run.
            foreach (var job in targetJobs.Where(j => batch.CompletedJobIds.Contains(j.RequestId)))
            {
                _inboxService.DeleteJob(job.FilePath);
            }

            // Acknowledgements and deliveries are skipped without a connection. Completed jobs are
            // already gone from the inbox, so they are not acknowledged from here again.
            if (_syncServer.IsConnected)
            {
                if (batch.CompletedJobIds.Count > 0)
                {
                    await _syncServer.AckGenerationJobsAsync(batch.CompletedJobIds);
                }

                if (batch.GeneratedReports.Count > 0)
                {
                    // A failed report delivery is swallowed, so it cannot hide the
                    // acknowledgements already sent or block the outbox drain below.
                    try { await _syncServer.DeliverGeneratedReportsAsync(batch.GeneratedReports.Select(r => r.Report)); } catch { }
                }

                // Drains queued outbox results the same way as the poll does, removing only those
                // the phone confirms as delivered.
                var pendingResults = _outboxService.LoadResults();
                if (pendingResults.Count > 0)
                {
                    var deliveredIds = await _syncServer.DeliverSessionSummaryResultsAsync(pendingResults.Select(x => x.Result));
                    _outboxService.DeleteByRequestIds(deliveredIds);
                }
            }

            RefreshLocalLists();
            if (batch.GeneratedReports.Count > 0)
            {
                // Switches to the generated-reports segment and selects the first entry, so a new
                // report is shown right away.
                SelectReportSegment(false);
                GeneratedReportsListBox.SelectedIndex = 0;
            }

            SetFooter($"Fertig: {batch.GeneratedReports.Count} Bericht(e) sicher lokal erstellt.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Berichterstellung", MessageBoxButton.OK, MessageBoxImage.Warning);
            SetFooter($"Hinweis bei Berichterstellung: {ex.Message}");
        }
        finally
        {
            _isBusy = false;
            GenerationProgressBar.Visibility = Visibility.Collapsed;
            // Re-enabling the process button and the related controls is left to the status UI
            // refresh, which only runs when a status object exists.
            if (_dradeVioStatus is not null)
            {
                ApplyDradeVioStatusUi(_dradeVioStatus);
            }
        }
    }

    /// <summary>
    /// Saves the editor contents over the selected report by building a full copy in which only the
    /// client name, title and body can change.
    /// </summary>
    private void SaveReportBodyEditsButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        var current = _selectedReport.Report;

        // Blank name and title boxes keep the stored values, so clearing a box never empties the
        // field.
        var clientName = string.IsNullOrWhiteSpace(ReportClientNameEditTextBox?.Text) ? current.ClientName : ReportClientNameEditTextBox.Text.Trim();
        var title      = string.IsNullOrWhiteSpace(ReportTitleEditTextBox?.Text)       ? current.Title      : ReportTitleEditTextBox.Text.Trim();

        // Every other field is carried over one by one. A field added to the report type but not
        // listed here would be lost on save.
        var updated = new LocalDesktopGeneratedReport
        {
            ReportId             = current.ReportId,
            DradeVioReportId     = current.DradeVioReportId,
            RequestId            = current.RequestId,
            ClientId             = current.ClientId,
            ClientName           = clientName,
            Chiffre              = current.Chiffre,
            Title                = title,
            ReportType           = current.ReportType,
            TemplateId           = current.TemplateId,
            Summary              = current.Summary,
            Body                 = ReportBodyEditorTextBox.Text ?? string.Empty,
            SourceTranscript     = current.SourceTranscript,
            CreatedAtUtcMs       = current.CreatedAtUtcMs,
            SourceLabel          = current.SourceLabel,
            ModelLabel           = current.ModelLabel,
            SynthesisMode        = current.SynthesisMode,
            QaGateValid          = current.QaGateValid,
            MicaDigest           = current.MicaDigest,
            QaSummary            = current.QaSummary,
            IsApproved           = current.IsApproved,
            ApprovedBy           = current.ApprovedBy,
            AttachmentsZipFileName = current.AttachmentsZipFileName,
            AttachmentsZipB64    = current.AttachmentsZipB64
        };

        // The store returns the updated entry, which replaces _selectedReport so later saves and
        // exports use its current FilePath.
        _selectedReport = _reportStore.Update(_selectedReport.FilePath, updated);
        ReportTitleHeaderText.Text = updated.Title + " – " + updated.ClientName;
        // The completeness banner and preview are rebuilt from the new body so they match what was
        // just saved.
        UpdateCompletenessBanner(updated.Body);
        RefreshMarkdownPreview();
        RefreshLocalLists();
        SetFooter("Ihre Änderungen wurden verschlüsselt im lokalen Tresor gespeichert.");
    }

    /// <summary>
    /// Writes the selected report as a PDF to a path the user chooses and then opens it.
    /// </summary>
    private void ExportPdfButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        try
        {
            var report = _selectedReport.Report;
            // The chiffre is preferred over the client name for the file name, with "Bericht" and
            // "Klient" as fallbacks. The default name follows chiffre_title_yyyyMMdd.pdf.
            var safeTitle = CleanOfficeSuiteService.SanitizeFileNameSegment(report.Title, "Bericht");
            var safeChiffre = CleanOfficeSuiteService.SanitizeFileNameSegment(
                string.IsNullOrWhiteSpace(report.Chiffre) ? report.ClientName : report.Chiffre, "Klient");

            // The exports folder is created first so the dialog's InitialDirectory exists.
            Directory.CreateDirectory(PortableStoragePaths.VaultExportsDir);

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Als barrierefreies PDF (PDF/UA-1) speichern",
                Filter = "PDF-Dokument (*.pdf)|*.pdf",
                InitialDirectory = PortableStoragePaths.VaultExportsDir,
                FileName = $"{safeChiffre}_{safeTitle}_{DateTime.Now:yyyyMMdd}.pdf"
            };
            if (saveDialog.ShowDialog() != true) return;

            SetFooter("Erstelle barrierefreies PDF/UA-1 (100 % offline via CleanOffice)...");
            var pdfBytes = _cleanOfficeSuite.ExportReportToPdf(
                report,
                bodyMarkdown: ReportBodyEditorTextBox.Text ?? report.Body,
                includeCitations: ShowCitationsCheckBox?.IsChecked == true,
                archivalPdfA3b: false);

            File.WriteAllBytes(saveDialog.FileName, pdfBytes);
            // The size uses integer division, so 1500 bytes show as 1 KB and 900 bytes as 0 KB.
            SetFooter($"PDF gespeichert: {Path.GetFileName(saveDialog.FileName)} ({(pdfBytes.Length / 1024)} KB)");
            CleanOfficeSuiteService.OpenFileOrRevealInExplorer(saveDialog.FileName);
        }
        catch (Exception ex)
        {
            SetFooter($"PDF-Export fehlgeschlagen: {ex.Message}");
            MessageBox.Show($"Das PDF konnte nicht erstellt werden:\n\n{ex.Message}", "PDF-Export (CleanOffice)", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Mirrors the PDF export, but writes a .docx and passes no PDF/A-3b option.
    /// </summary>
    private void ExportDocxButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        try
        {
            var report = _selectedReport.Report;
            var safeTitle = CleanOfficeSuiteService.SanitizeFileNameSegment(report.Title, "Bericht");
            var safeChiffre = CleanOfficeSuiteService.SanitizeFileNameSegment(
                string.IsNullOrWhiteSpace(report.Chiffre) ? report.ClientName : report.Chiffre, "Klient");

            Directory.CreateDirectory(PortableStoragePaths.VaultExportsDir);

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Als Word-Dokument (.docx) speichern",
                Filter = "Word-Dokument (*.docx)|*.docx",
                InitialDirectory = PortableStoragePaths.VaultExportsDir,
                FileName = $"{safeChiffre}_{safeTitle}_{DateTime.Now:yyyyMMdd}.docx"
            };
            if (saveDialog.ShowDialog() != true) return;

            SetFooter("Erstelle Word-Dokument (.docx) 100 % offline via CleanOffice...");
            var docxBytes = _cleanOfficeSuite.ExportReportToDocx(
                report,
                bodyMarkdown: ReportBodyEditorTextBox.Text ?? report.Body,
                includeCitations: ShowCitationsCheckBox?.IsChecked == true);

            File.WriteAllBytes(saveDialog.FileName, docxBytes);
            SetFooter($"Word-Dokument gespeichert: {Path.GetFileName(saveDialog.FileName)} ({(docxBytes.Length / 1024)} KB)");
            CleanOfficeSuiteService.OpenFileOrRevealInExplorer(saveDialog.FileName);
        }
        catch (Exception ex)
        {
            SetFooter($"Word-Export fehlgeschlagen: {ex.Message}");
            MessageBox.Show($"Das Word-Dokument konnte nicht erstellt werden:\n\n{ex.Message}", "Word-Export (CleanOffice)", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Exports the report on the practice letterhead from a reduced copy that takes the editor
    /// values. The copy is not saved to the store.
    /// </summary>
    private void ExportLetterheadDocxButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        try
        {
            var current = _selectedReport.Report;
            var body = ReportBodyEditorTextBox.Text ?? current.Body;
            var updated = new LocalDesktopGeneratedReport
            {
                ReportId = current.ReportId,
                ClientId = current.ClientId,
                ClientName = string.IsNullOrWhiteSpace(ReportClientNameEditTextBox.Text) ? current.ClientName : ReportClientNameEditTextBox.Text.Trim(),
                Chiffre = current.Chiffre,
                Title = string.IsNullOrWhiteSpace(ReportTitleEditTextBox.Text) ? current.Title : ReportTitleEditTextBox.Text.Trim(),
                TemplateId = current.TemplateId,
                Body = body,
                CreatedAtUtcMs = current.CreatedAtUtcMs,
                IsApproved = current.IsApproved,
                ApprovedBy = string.IsNullOrWhiteSpace(ApproverNameTextBox.Text) ? current.ApprovedBy : ApproverNameTextBox.Text.Trim()
            };

            var safeTitle = CleanOfficeSuiteService.SanitizeFileNameSegment(updated.Title, "Bericht");
            var safeChiffre = CleanOfficeSuiteService.SanitizeFileNameSegment(
                string.IsNullOrWhiteSpace(updated.Chiffre) ? updated.ClientName : updated.Chiffre, "Klient");

            Directory.CreateDirectory(PortableStoragePaths.VaultExportsDir);

            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Word-Dokument mit Praxis-Briefpapier (.docx) speichern",
                Filter = "Word-Dokument (*.docx)|*.docx",
                InitialDirectory = PortableStoragePaths.VaultExportsDir,
                FileName = $"{safeChiffre}_{safeTitle}_Briefpapier_{DateTime.Now:yyyyMMdd}.docx"
            };
            if (saveDialog.ShowDialog() != true) return;

            // The practice details for the letterhead come from _settings, which is passed along
            // with the report.
            PracticeLetterheadDocxService.SaveToFile(updated, _settings, saveDialog.FileName);
            SetFooter($"Word-Dokument mit Praxis-Briefpapier gespeichert: {Path.GetFileName(saveDialog.FileName)}");
            CleanOfficeSuiteService.OpenFileOrRevealInExplorer(saveDialog.FileName);
        }
        catch (Exception ex)
        {
            SetFooter($"Briefpapier-Export fehlgeschlagen: {ex.Message}");
            MessageBox.Show($"Das Word-Dokument konnte nicht erstellt werden:\n\n{ex.Message}", "Praxis-Briefpapier (.docx)", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Writes the practice-software exchange files for the selected report without a save dialog,
    /// using the same reduced copy as the letterhead export.
    /// </summary>
    private void ExportPvsGdtButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        try
        {
            var current = _selectedReport.Report;
            var updated = new LocalDesktopGeneratedReport
            {
                ReportId = current.ReportId,
                ClientId = current.ClientId,
                ClientName = string.IsNullOrWhiteSpace(ReportClientNameEditTextBox.Text) ? current.ClientName : ReportClientNameEditTextBox.Text.Trim(),
                Chiffre = current.Chiffre,
                Title = string.IsNullOrWhiteSpace(ReportTitleEditTextBox.Text) ? current.Title : ReportTitleEditTextBox.Text.Trim(),
                TemplateId = current.TemplateId,
                Body = ReportBodyEditorTextBox.Text ?? current.Body,
                CreatedAtUtcMs = current.CreatedAtUtcMs,
                IsApproved = current.IsApproved,
                ApprovedBy = string.IsNullOrWhiteSpace(ApproverNameTextBox.Text) ? current.ApprovedBy : ApproverNameTextBox.Text.Trim()
            };

            // A configured exchange directory wins. Otherwise the files go to a "PVS-Austausch"
            // subfolder of the exports folder.
            var outDir = !string.IsNullOrWhiteSpace(_settings.PvsExchangeDirectory)
                ? _settings.PvsExchangeDirectory
                : Path.Combine(PortableStoragePaths.VaultExportsDir, "PVS-Austausch");

            // The result carries the path and byte length of both the GDT and the BDT file, which
            // the message below shows.
            var result = PvsGdtExportService.ExportToDirectory(updated, _settings, outDir);
            SetFooter($"An Praxissoftware übergeben (GDT 2.10 & BDT): {Path.GetFileName(result.GdtFilePath)}");

            MessageBox.Show(
                $"Praxissoftware-Übergabedateien wurden erfolgreich erstellt (100 % lokal):\n\n" +
                $"• GDT 2.10: {result.GdtFilePath} ({result.GdtByteLength} Bytes)\n" +
                $"• BDT:      {result.BdtFilePath} ({result.BdtByteLength} Bytes)\n\n" +
                $"Tipp: Unter Einstellungen → Praxis können Sie den Austauschordner Ihrer Praxissoftware (z. B. Elefant, Psyprax, Epikur) fest hinterlegen.",
                "Praxissoftware-Übergabe (GDT / BDT)", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            SetFooter($"GDT/BDT-Export fehlgeschlagen: {ex.Message}");
            MessageBox.Show($"Die GDT/BDT-Übergabe konnte nicht erstellt werden:\n\n{ex.Message}", "Praxissoftware-Übergabe", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
