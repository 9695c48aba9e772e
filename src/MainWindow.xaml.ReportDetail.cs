/*
 * Drives the "Berichte" area of the main window and the next-step hint on the home page. Two list
 * segments, pending smartphone jobs and generated reports, share one detail area;
 * `_showingPendingSegment` decides which list's selection events are handled, and
 * `ShowReportDetailState` shows exactly one detail panel. Selecting a report fills the header,
 * quality pill, editor and raw-transcript boxes. The four view modes then read the editor's
 * current text, so previews, completeness checks and provenance reflect unsaved edits. Generating
 * a further report type reloads the lists, switches to the reports segment and selects the new
 * report by its ID.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;
using QRCoder;

namespace PribeTro.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Picks a single hint in fixed priority: local AI not ready, then waiting jobs, then no paired
    /// phone, then saved reports, then an all-set message. Each branch returns early, so only the
    /// first matching case is shown. Jobs and reports are fully loaded only to be counted.
    /// </summary>
    private void UpdateHomeNextStepHint()
    {
        var pending = _inboxService.LoadJobs().Count;
        var reports = _reportStore.LoadReports().Count;
        var therapistSuffix = string.IsNullOrWhiteSpace(_settings.TherapistName)
            ? ""
            : ", " + _settings.TherapistName;
        HomeGreetingText.Text = "Willkommen" + therapistSuffix;

        // The property pattern fails on a null status, so an unknown AI state skips this branch
        // instead of blocking the later hints.
        if (_dradeVioStatus is { IsReady: false })
        {
            HomeNextStepDescription.Text =
                "Starten Sie zuerst die lokale Secure Local KI (unten links in der Seitenleiste), damit Berichte erstellt werden können.";
            return;
        }
        if (pending > 0)
        {
            HomeNextStepDescription.Text =
                $"Es warten {pending} neue Aufträge von Ihrem Smartphone. Öffnen Sie „Berichte“, um sie jetzt zu erstellen.";
            return;
        }
        if (_syncServer.GetPairedDevices().Count == 0)
        {
            HomeNextStepDescription.Text =
                "Verbinden Sie im Einrichtungs-Assistenten einmalig Ihr Smartphone per QR-Code. Danach synchronisiert sich alles automatisch.";
            return;
        }
        if (reports > 0)
        {
            HomeNextStepDescription.Text =
                $"Alle Aufträge sind erledigt. Sie können Ihre {reports} gespeicherten Berichte prüfen, anpassen und als Word-Dokument freigeben.";
            return;
        }
        HomeNextStepDescription.Text =
            "Alles ist startklar. Sobald Sie auf Ihrem Smartphone Sitzungen an den PC senden, erscheinen sie sofort unter „Berichte“.";
    }

    // ==== BERICHTE: Segmentierung, Detailansichten, Bearbeitung, Freigabe & Export ====

    private void SegPendingJobsButton_Click(object sender, RoutedEventArgs e) => SelectReportSegment(showPending: true);
    private void SegDoneReportsButton_Click(object sender, RoutedEventArgs e) => SelectReportSegment(showPending: false);

    /// <summary>
    /// Switches between the pending-jobs list and the generated-reports list and refreshes the
    /// detail area to match.
    /// </summary>
    private void SelectReportSegment(bool showPending)
    {
        // The flag must be set before any `SelectedIndex` change below, because the selection
        // handlers ignore events for the segment that is not currently shown.
        _showingPendingSegment = showPending;
        PendingJobsListBox.Visibility = showPending ? Visibility.Visible : Visibility.Collapsed;
        GeneratedReportsListBox.Visibility = showPending ? Visibility.Collapsed : Visibility.Visible;
        // Search, client filter and status filter apply only to generated reports, so they are
        // hidden while pending jobs are shown.
        var listToolsVisibility = showPending ? Visibility.Collapsed : Visibility.Visible;
        ReportSearchPanel.Visibility = listToolsVisibility;
        ClientFilterPanel.Visibility = listToolsVisibility;
        ReportStatusFilterBar.Visibility = listToolsVisibility;

        MasterListHintText.Text = showPending
            ? "Neue Sitzungsaufträge von Ihrem Smartphone:"
            : $"{GeneratedReportsListBox.Items.Count} {(GeneratedReportsListBox.Items.Count == 1 ? "Bericht" : "Berichte")} angezeigt";

        UpdateSegmentButtonStyles();

        if (_selectedReport is not null)
        {
            // Uses the editor text rather than the stored body, so the banner reflects unsaved
            // edits when returning to this segment.
            UpdateCompletenessBanner(ReportBodyEditorTextBox.Text ?? _selectedReport.Report.Body);
        }

        if (showPending)
        {
            if (PendingJobsListBox.SelectedItem is PendingJobCardViewModel pendingJob)
            {
                DisplayPendingJob(pendingJob.Stored);
            }
            else if (PendingJobsListBox.Items.Count > 0)
            {
                // Setting the index raises `SelectionChanged`, and that handler displays the job,
                // so no direct display call is made here.
                PendingJobsListBox.SelectedIndex = 0;
            }
            else
            {
                ShowReportDetailState("empty");
            }
        }
        else
        {
            if (GeneratedReportsListBox.SelectedItem is ReportCardViewModel generatedReport)
            {
                DisplayGeneratedReport(generatedReport.Stored);
            }
            else if (GeneratedReportsListBox.Items.Count > 0)
            {
                GeneratedReportsListBox.SelectedIndex = 0;
            }
            else
            {
                ShowReportDetailState("empty");
            }
        }
    }

    /// <summary>
    /// Keeps the segment buttons and the status filter styling consistent with
    /// `_showingPendingSegment`.
    /// </summary>
    private void UpdateSegmentButtonStyles()
    {
        ApplySegmentState(SegPendingJobsButton, _showingPendingSegment);
        ApplySegmentState(SegDoneReportsButton, !_showingPendingSegment);
        UpdateReportStatusFilterStyles();
    }

    private void ApplySegmentState(Button btn, bool active)
    {
        btn.Background = active ? ResBrush("BgCard") : Brushes.Transparent;
        btn.Foreground = active ? ResBrush("TextPrimary") : ResBrush("TextSecondary");
    }

    /// <summary>
    /// Shows exactly one of the four detail panels; a string outside the four listed values hides
    /// all of them.
    /// </summary>
    private void ShowReportDetailState(string state)
    {
        // state: "empty", "multi", "pending", "report"
        ReportEmptyStatePanel.Visibility = state == "empty" ? Visibility.Visible : Visibility.Collapsed;
        MultiSelectionDetailPanel.Visibility = state == "multi" ? Visibility.Visible : Visibility.Collapsed;
        PendingJobDetailPanel.Visibility = state == "pending" ? Visibility.Visible : Visibility.Collapsed;
        GeneratedReportDetailPanel.Visibility = state == "report" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// With several jobs selected, the first one is remembered as the current job and the
    /// multi-selection panel lists all of them. With none selected, the detail area is emptied.
    /// </summary>
    private void PendingJobsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_showingPendingSegment) return;
        var selectedJobs = PendingJobsListBox.SelectedItems.OfType<PendingJobCardViewModel>().ToList();
        if (selectedJobs.Count > 1)
        {
            _selectedPendingJob = selectedJobs[0].Stored;
            ShowMultiSelectionPanel(isReports: false, selectedJobs.Count, PendingJobsListBox.Items.Count,
                selectedJobs.Select(x => x.ClientName + " (" + x.SessionCountLabel + ")").ToList());
            return;
        }
        if (selectedJobs.Count == 1)
        {
            MasterListHintText.Text = "Neue Sitzungsaufträge von Ihrem Smartphone:";
            DisplayPendingJob(selectedJobs[0].Stored);
        }
        else
        {
            _selectedPendingJob = null;
            ShowReportDetailState("empty");
        }
    }

    private void PendingJobsListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        => PreserveOrSelectRightClickedItem(PendingJobsListBox, e);

    /// <summary>
    /// Walks up the visual tree from the clicked element to its `ListBoxItem`. If that item is
    /// already selected, the existing multi-selection is kept, so a context menu can act on every
    /// marked entry. Otherwise the selection is replaced by the clicked item alone. Clicks outside
    /// any item change nothing.
    /// </summary>
    private static void PreserveOrSelectRightClickedItem(ListBox listBox, MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not ListBoxItem)
        {
            source = VisualTreeHelper.GetParent(source);
        }
        if (source is ListBoxItem item)
        {
            if (!item.IsSelected)
            {
                listBox.SelectedItems.Clear();
                item.IsSelected = true;
            }
            item.Focus();
        }
    }

    /// <summary>
    /// Lists at most six titles. For example, nine selected titles give six bullet lines plus "…
    /// und 3 weitere". The job or report action bar is chosen by `isReports`.
    /// </summary>
    private void ShowMultiSelectionPanel(bool isReports, int count, int total, IReadOnlyList<string> titles)
    {
        string noun = isReports ? "Berichte" : "Aufträge";
        MultiSelectionBadgeText.Text = $"MEHRFACHAUSWAHL · {count} VON {total}";
        MultiSelectionTitleText.Text = $"{count} {noun} ausgewählt";
        var preview = titles.Take(6).Select(t => "• " + t).ToList();
        if (titles.Count > 6) preview.Add($"• … und {titles.Count - 6} weitere");
        MultiSelectionPreviewText.Text = string.Join(Environment.NewLine, preview);
        MultiSelectionReportActions.Visibility = isReports ? Visibility.Visible : Visibility.Collapsed;
        MultiSelectionJobActions.Visibility = isReports ? Visibility.Collapsed : Visibility.Visible;
        MasterListHintText.Text = $"{count} von {total} {noun} markiert (Strg+A · Entf · Esc)";
        ShowReportDetailState("multi");
    }

    /// <summary>
    /// Collapses any selection back to the first entry, which raises `SelectionChanged` and shows
    /// that single item. It clears the selection only when the list is empty.
    /// </summary>
    private void ClearListSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_showingPendingSegment)
        {
            if (PendingJobsListBox.Items.Count > 0) PendingJobsListBox.SelectedIndex = 0;
            else PendingJobsListBox.UnselectAll();
            return;
        }
        if (GeneratedReportsListBox.Items.Count > 0) GeneratedReportsListBox.SelectedIndex = 0;
        else GeneratedReportsListBox.UnselectAll();
    }

    /// <summary>
    /// Shows one pending job and resets the preflight summary and supplemental notes, so text from
    /// a previously shown job is not carried over.
    /// </summary>
    private void DisplayPendingJob(StoredDesktopGenerationJob storedJob)
    {
        _selectedPendingJob = storedJob;
        PendingJobTitleText.Text = string.IsNullOrWhiteSpace(storedJob.ClientName) ? "Klient" : storedJob.ClientName;
        // Takes the larger of the declared count and the attached session list, with a floor of
        // one. For example, a declared count of 3 with 2 attached sessions shows 3. A declared
        // count of 0 with no attached sessions shows 1.
        var sessionCount = Math.Max(storedJob.Job.SourceSessionCount, storedJob.Job.SourceSessions.Count);
        if (sessionCount <= 0) sessionCount = Math.Max(1, storedJob.Job.SourceSessions.Count);
        // The creation time is stored as Unix milliseconds in UTC and is converted to local time
        // for display.
        var createdLocal = DateTimeOffset.FromUnixTimeMilliseconds(storedJob.CreatedAtUtcMs).ToLocalTime();
        PendingJobMetaText.Text = $"{sessionCount} {(sessionCount == 1 ? "Sitzung" : "Sitzungen")} bereit · empfangen am {createdLocal:dd.MM.yyyy 'um' HH:mm 'Uhr'}";
        PreflightSummaryBox.Visibility = Visibility.Collapsed;
        PreflightSummaryText.Text = string.Empty;
        if (PreflightSupplementalNotesTextBox is not null) PreflightSupplementalNotesTextBox.Text = string.Empty;

        ShowReportDetailState("pending");
    }

    private void GeneratedReportsListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        => PreserveOrSelectRightClickedItem(GeneratedReportsListBox, e);

    /// <summary>
    /// Opens the button's context menu on a normal click, placed above the button.
    /// </summary>
    private void ReportActionsMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (ReportActionsMenuButton.ContextMenu is { } menu)
        {
            menu.PlacementTarget = ReportActionsMenuButton;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }
    }

    private void ReportExportMenuButton_Click(object sender, RoutedEventArgs e)
    {
        if (ReportExportMenuButton.ContextMenu is { } menu)
        {
            menu.PlacementTarget = ReportExportMenuButton;
            menu.Placement = PlacementMode.Top;
            menu.IsOpen = true;
        }
    }

    /// <summary>
    /// Works like the pending-jobs handler. With several reports selected, `_selectedReport` points
    /// to the first selected report while the multi-selection panel is shown.
    /// </summary>
    private void GeneratedReportsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_showingPendingSegment) return;
        var selectedReports = GeneratedReportsListBox.SelectedItems.OfType<ReportCardViewModel>().ToList();
        if (selectedReports.Count > 1)
        {
            _selectedReport = selectedReports[0].Stored;
            ShowMultiSelectionPanel(isReports: true, selectedReports.Count, GeneratedReportsListBox.Items.Count,
                selectedReports.Select(x => x.Title + " (" + x.Stored.Report.ClientName + ")").ToList());
            return;
        }
        if (selectedReports.Count == 1)
        {
            MasterListHintText.Text = $"{GeneratedReportsListBox.Items.Count} {(GeneratedReportsListBox.Items.Count == 1 ? "Bericht" : "Berichte")} angezeigt";
            DisplayGeneratedReport(selectedReports[0].Stored);
        }
        else
        {
            _selectedReport = null;
            ShowReportDetailState("empty");
        }
    }

    /// <summary>
    /// Loads one report into every detail control and resets the view to the rendered preview.
    /// Order matters: the editor text is set before `SetReportViewMode(0)`, because the preview
    /// renders from the editor, not from the stored body.
    /// </summary>
    private void DisplayGeneratedReport(StoredDesktopGeneratedReport stored)
    {
        _selectedReport = stored;
        var report = stored.Report;
        ReportTitleHeaderText.Text = report.Title + " – " + report.ClientName;
        ReportMetaSubText.Text = "Chiffre: " + report.Chiffre + " · Freigabe: " +
            (report.IsApproved ? "Freigegeben (" + report.ApprovedBy + ")" : "Noch nicht freigegeben");

        ReportClientNameEditTextBox.Text = report.ClientName;
        ReportTitleEditTextBox.Text = report.Title;

        // The pill depends only on `QaGateValid`. Approval changes its wording, not its colour.
        if (report.QaGateValid)
        {
            QaPillBadge.Background = ResBrush("SuccessSoft");
            QaPillText.Foreground = ResBrush("SuccessColor");
            QaPillText.Text = report.IsApproved ? "✓ Freigegeben & versiegelt" : "✓ Geprüft & versiegelt";
        }
        else
        {
            QaPillBadge.Background = ResBrush("BgSubtle");
            QaPillText.Foreground = ResBrush("WarningColor");
            QaPillText.Text = "⚠ Bitte kurz gegenlesen";
        }

        QaGateStatusText.Text = string.IsNullOrWhiteSpace(report.QaSummary)
            ? "Integritätssiegel: " + report.MicaDigest
            : report.QaSummary + " · Siegel: " + report.MicaDigest;

        ReportBodyEditorTextBox.Text = report.Body;
        // Reports without a stored transcript get an explanatory note followed by the body with
        // generated boilerplate stripped. The provenance view falls back to this box's content in
        // that case.
        ReportRawTranscriptTextBox.Text = string.IsNullOrWhiteSpace(report.SourceTranscript)
            ? "(Für diesen älteren Bericht wurde das Roh-Transkript noch nicht separat gespeichert — beim Erzeugen eines weiteren Berichtstyps wird der bereinigte Text automatisch verwendet.)\n\n" + DesktopReportGenerationService.StripGeneratedReportBoilerplate(report.Body)
            : report.SourceTranscript;

        RefreshQuickReportTypeDropdown();
        UpdateCompletenessBanner(report.Body);
        SetReportViewMode(0);

        // Prefills the approver only when the field is empty, so a name typed by the user stays
        // when switching between reports.
        if (string.IsNullOrWhiteSpace(ApproverNameTextBox.Text))
        {
            ApproverNameTextBox.Text = _settings.TherapistName;
        }

        ShowReportDetailState("report");
    }

    /// <summary>
    /// The banner text depends on the template. Template IDs containing any of the listed fragments
    /// are matched case-insensitively, e.g. "PTV3_Erstantrag" becomes "ptv3_erstantrag". They get
    /// the assessor readiness headline, and a tooltip listing uncovered criteria with guidance.
    /// Colours and the jump button depend only on the general completeness check, not on the
    /// readiness criteria.
    /// </summary>
    private void UpdateCompletenessBanner(string markdownBody)
    {
        var completeness = ReportCompletenessAnalyzer.Analyze(markdownBody);
        var templateId = (_selectedReport?.Report.TemplateId ?? string.Empty).ToLowerInvariant();
        var isGutachterStyleTemplate = templateId.Contains("ptv3")
            || templateId.Contains("umwandlung")
            || templateId.Contains("fortfuehrung")
            || templateId.Contains("befund")
            || templateId.Contains("kjp_mas")
            || templateId.Contains("stellungnahme")
            || templateId.Contains("widerspruch");
        if (isGutachterStyleTemplate)
        {
            var gutachter = GutachterReadinessAnalyzer.Evaluate(markdownBody, _settings.DefaultAgeGroup);
            CompletenessBannerText.Text = gutachter.SummaryHeadline + "  ·  " + completeness.SummaryLabel;
            var gutachterMissing = gutachter.Criteria
                .Where(c => !c.IsCovered)
                .Select(c => "• " + c.Title + ": " + c.GuidanceIfMissing)
                .ToList();
            CompletenessBanner.ToolTip = gutachterMissing.Count == 0
                ? "Alle Pflichtbereiche der KBV-Gutachterprüfung sind fundiert abgedeckt."
                : "Empfohlene Ergänzungen vor Versand:\n" + string.Join("\n", gutachterMissing);
        }
        else
        {
            CompletenessBannerText.Text = completeness.SummaryLabel;
            CompletenessBanner.ToolTip = null;
        }

        if (completeness.IsComplete)
        {
            CompletenessBanner.Background = ResBrush("SuccessSoft");
            CompletenessBannerText.Foreground = ResBrush("SuccessColor");
            JumpToMissingSectionButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            CompletenessBanner.Background = ResBrush("BgSubtle");
            CompletenessBannerText.Foreground = ResBrush("WarningColor");
            JumpToMissingSectionButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Switches to the editor and selects the first placeholder line so the user can overwrite it.
    /// The German placeholder is searched first and the English one second. The footer hint is
    /// shown even when no placeholder was found.
    /// </summary>
    private void JumpToMissingSectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        SetReportViewMode(1);
        var text = ReportBodyEditorTextBox.Text ?? string.Empty;
        var result = ReportCompletenessAnalyzer.Analyze(text.Replace("\r\n", "\n"));
        ReportBodyEditorTextBox.Focus();
        // The analyzer only decides whether a gap exists. The position actually selected comes
        // from the placeholder text search below.
        if (result.FirstMissingPlaceholderIndex >= 0 && result.FirstMissingPlaceholderLength > 0)
        {
            var germanIndex = text.IndexOf("Nicht erwähnt.", StringComparison.OrdinalIgnoreCase);
            var anchor = germanIndex >= 0 ? germanIndex : text.IndexOf("Not mentioned.", StringComparison.OrdinalIgnoreCase);
            if (anchor >= 0)
            {
                var lineEnd = text.IndexOf('\n', anchor);
                // The selection runs from the placeholder to the end of its line. On the last
                // line, with no newline after it, it uses the analyzer's placeholder length capped
                // at the remaining text. At least one character is always selected.
                var selectionLength = lineEnd > anchor ? lineEnd - anchor : Math.Min(result.FirstMissingPlaceholderLength, text.Length - anchor);
                ReportBodyEditorTextBox.Select(anchor, Math.Max(1, selectionLength));
                var lineIndex = ReportBodyEditorTextBox.GetLineIndexFromCharacterIndex(anchor);
                if (lineIndex >= 0) ReportBodyEditorTextBox.ScrollToLine(lineIndex);
            }
        }
        SetFooter("Offener Abschnitt markiert — Sie können den Text direkt überschreiben und speichern.");
    }

    private void SegReportPreviewButton_Click(object sender, RoutedEventArgs e) => SetReportViewMode(0);
    private void SegReportEditButton_Click(object sender, RoutedEventArgs e) => SetReportViewMode(1);
    private void SegReportRawButton_Click(object sender, RoutedEventArgs e) => SetReportViewMode(2);
    private void SegReportProvenanceButton_Click(object sender, RoutedEventArgs e) => SetReportViewMode(3);

    private void ShowCitationsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        RefreshMarkdownPreview();
    }

    /// <summary>
    /// Lists only enabled report types. When nothing is selected yet, it preselects the first one
    /// whose template is not "zusammenfassung_de", falling back to the first enabled type.
    /// </summary>
    private void RefreshQuickReportTypeDropdown()
    {
        if (QuickReportTypeComboBox is null) return;
        var enabled = _reportTypeStore.Load().Where(t => t.IsEnabled).ToList();
        QuickReportTypeComboBox.ItemsSource = enabled;
        if (enabled.Count > 0 && QuickReportTypeComboBox.SelectedItem is null)
        {
            var preferred = enabled.FirstOrDefault(t => !string.Equals(t.TemplateId, "zusammenfassung_de", StringComparison.OrdinalIgnoreCase))
                ?? enabled[0];
            QuickReportTypeComboBox.SelectedItem = preferred;
        }
    }

    /// <summary>
    /// Busy flag and disabled button prevent a second concurrent generation. All exceptions are
    /// caught here, which matters because an `async void` handler would otherwise let them escape.
    /// </summary>
    private async void GenerateAdditionalReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isBusy || _selectedReport is null) return;
        if (QuickReportTypeComboBox.SelectedItem is not DesktopReportTypePreference selectedType)
        {
            SetFooter("Bitte wählen Sie zuerst einen Berichtstyp aus.");
            return;
        }

        _isBusy = true;
        GenerateAdditionalReportButton.IsEnabled = false;
        AdditionalReportProgressBar.Visibility = Visibility.Visible;
        try
        {
            // `Progress<T>` captures the UI synchronization context when it is created, so
            // progress messages from the service reach `SetFooter` on the UI thread.
            var progress = new Progress<string>(SetFooter);
            var created = await _reportGenerationService.GenerateAdditionalReportTypeAsync(
                _selectedReport,
                selectedType.TemplateId,
                selectedType.Title,
                progress);
            // The lists are rebuilt after generation, so the new report is found by its ID with an
            // ordinal comparison. Selecting it raises `SelectionChanged`, which displays it.
            RefreshLocalLists();
            SelectReportSegment(false);

            var createdItem = GeneratedReportsListBox.Items.OfType<ReportCardViewModel>()
                .FirstOrDefault(x => string.Equals(x.Stored.Report.ReportId, created.Report.ReportId, StringComparison.Ordinal));
            if (createdItem is not null)
            {
                GeneratedReportsListBox.SelectedItem = createdItem;
            }

            SetFooter("Bericht '" + selectedType.Title + "' wurde erstellt und verschlüsselt im lokalen Tresor gespeichert.");
        }
        catch (Exception ex)
        {
            SetFooter("Berichtserstellung fehlgeschlagen: " + ex.Message);
            System.Windows.MessageBox.Show(
                "Der Bericht '" + selectedType.Title + "' konnte nicht erstellt werden:\n\n" + ex.Message,
                "Berichtserstellung");
        }
        finally
        {
            // Runs on success and failure alike, so the button and progress bar are always
            // restored.
            AdditionalReportProgressBar.Visibility = Visibility.Collapsed;
            GenerateAdditionalReportButton.IsEnabled = true;
            _isBusy = false;
        }
    }

    /// <summary>
    /// Modes are 0 preview, 1 editor, 2 raw transcript, 3 provenance. Preview and provenance are
    /// recomputed before being made visible, so they always reflect the current editor text.
    /// </summary>
    private void SetReportViewMode(int mode)
    {
        _reportViewMode = mode;
        if (mode == 0)
        {
            RefreshMarkdownPreview();
        }
        else if (mode == 3)
        {
            RefreshProvenancePanel();
        }
        ReportMarkdownHost.Visibility = mode == 0 ? Visibility.Visible : Visibility.Collapsed;
        ReportBodyEditorTextBox.Visibility = mode == 1 ? Visibility.Visible : Visibility.Collapsed;
        ReportRawTranscriptTextBox.Visibility = mode == 2 ? Visibility.Visible : Visibility.Collapsed;
        ReportProvenancePanel.Visibility = mode == 3 ? Visibility.Visible : Visibility.Collapsed;
        ApplySegmentState(SegReportPreviewButton, mode == 0);
        ApplySegmentState(SegReportEditButton, mode == 1);
        ApplySegmentState(SegReportRawButton, mode == 2);
        ApplySegmentState(SegReportProvenanceButton, mode == 3);
    }

    /// <summary>
    /// Matches each sentence of the editor text, including unsaved edits, against the transcript.
    /// The stored transcript is preferred; otherwise the raw box's fallback text is used. The
    /// summary adds a review note only when some sentences need checking.
    /// </summary>
    private void RefreshProvenancePanel()
    {
        if (_selectedReport is null) return;
        var editorText = ReportBodyEditorTextBox?.Text ?? _selectedReport.Report.Body ?? string.Empty;
        var rawTranscript = !string.IsNullOrWhiteSpace(_selectedReport.Report.SourceTranscript)
            ? _selectedReport.Report.SourceTranscript
            : (ReportRawTranscriptTextBox?.Text ?? string.Empty);
        var analysis = SentenceProvenanceMatcher.Analyze(editorText, rawTranscript);
        ProvenanceTranscriptTextBox.Text = rawTranscript;
        ProvenanceSentenceListBox.ItemsSource = analysis.Items;
        ProvenanceCoverageSummaryText.Text = $"Satz-Beweisbarkeit: {analysis.BackedSentenceCount} von {analysis.ContentSentenceCount} Aussagen belegt ({analysis.CoveragePercent:0.#} %)"
            + (analysis.ReviewRecommendedCount > 0 ? $" · {analysis.ReviewRecommendedCount} bitte kurz prüfen" : " · Vollständig belegt");
    }

    private void ProvenanceSentenceListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProvenanceSentenceListBox.SelectedItem is not SentenceProvenanceItem item) return;
        // The range is checked against the box's current text, so a match offset that no longer
        // fits the shown transcript is not selected.
        if (item.MatchedSourceCharStart >= 0 && item.MatchedSourceCharLength > 0 &&
            item.MatchedSourceCharStart + item.MatchedSourceCharLength <= ProvenanceTranscriptTextBox.Text.Length)
        {
            ProvenanceTranscriptTextBox.Focus();
            ProvenanceTranscriptTextBox.Select(item.MatchedSourceCharStart, item.MatchedSourceCharLength);
            var lineIndex = ProvenanceTranscriptTextBox.GetLineIndexFromCharacterIndex(item.MatchedSourceCharStart);
            if (lineIndex >= 0) ProvenanceTranscriptTextBox.ScrollToLine(lineIndex);
            // Confidence is shown as a whole percentage, e.g. 0.873 appears as "87 %".
            SetFooter($"Beleg markiert ({item.LevelBadge}, {item.Confidence * 100.0:0} % Übereinstimmung)");
        }
        else
        {
            SetFooter(item.LevelBadge + ": kein direkter Einzelbeleg im Transkript markierbar.");
        }
    }

    /// <summary>
    /// Returns early while either control is missing. Theme brushes are looked up on every render,
    /// and citations are shown only when the checkbox is checked.
    /// </summary>
    private void RefreshMarkdownPreview()
    {
        if (ReportMarkdownViewer is null || ShowCitationsCheckBox is null) return;
        var palette = new MarkdownFlowDocumentRenderer.ThemePalette(
            ResBrush("TextPrimary"),
            ResBrush("TextSecondary"),
            ResBrush("TextMuted"),
            ResBrush("AccentPrimary"),
            ResBrush("AccentSoft"),
            ResBrush("BorderSubtle"),
            ResBrush("BgSubtle"),
            ResBrush("BgCard"));
        var showCitations = ShowCitationsCheckBox?.IsChecked == true;
        ReportMarkdownViewer.Document = MarkdownFlowDocumentRenderer.Render(
            ReportBodyEditorTextBox?.Text ?? string.Empty, palette, showCitations);
    }

    /// <summary>
    /// Fetches jobs and, as the `false` argument (silentWhenEmpty) requests, reports an empty poll.
    /// </summary>
    private async void PullJobsButton_Click(object sender, RoutedEventArgs e)
    {
        await PullAndOptionallyProcessJobsAsync(false);
    }
}
