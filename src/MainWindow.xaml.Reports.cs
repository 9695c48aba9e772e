/*
 * Fills the Reports tab. It loads pending jobs and stored reports, builds the client picker and
 * shows the report list filtered by client key, status and search text. RefreshLocalLists reloads
 * everything and rebuilds the picker under _suppressReportFilterEvents, so the picker's own change
 * events do not refilter mid-update. It then hands over to ApplyReportFilters, which every filter
 * control also calls. Each refilter tries to keep the selected report by its ReportId before
 * falling back to the first row or the empty detail state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PribeTro.Windows.Services;

namespace PribeTro.Windows;

/// <summary>
/// "Berichte"-Reiter: Auftrags-/Berichtsliste, Kunden-/Status-Filter und Suche.
/// </summary>
public partial class MainWindow
{
    private void RefreshLocalLists()
    {
        var pendingJobs = _inboxService.LoadJobs();
        _allReports = _reportStore.LoadReports();

        PendingJobsListBox.ItemsSource = pendingJobs
            .Select(j => new PendingJobCardViewModel(j))
            .ToList();

        // The flag makes the selection and text handlers return while ItemsSource and SelectedItem
        // change. The finally block clears it even if building the dossiers throws.
        _suppressReportFilterEvents = true;
        try
        {
            var dossiers = ReportCatalogService.BuildClientDossiers(_allReports);
            ClientFilterComboBox.ItemsSource = dossiers;
            // Keeps the previously chosen client when its key is still among the dossiers, and
            // otherwise falls back to the first dossier.
            var selected = dossiers.FirstOrDefault(d => string.Equals(d.ClientKey, _selectedClientKey, StringComparison.Ordinal))
                           ?? dossiers[0];
            _selectedClientKey = selected.ClientKey;
            ClientFilterComboBox.SelectedItem = selected;
            ResetClientFilterButton.Visibility = selected.IsAllClientsOption ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            _suppressReportFilterEvents = false;
        }

        SegPendingJobsButton.Content = $"Neue Aufträge ({pendingJobs.Count})";
        SegDoneReportsButton.Content = $"Fertig ({_allReports.Count})";

        PendingBadgeBorder.Visibility = pendingJobs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        PendingBadgeText.Text = pendingJobs.Count.ToString();

        // Counts distinct client keys across all reports, so three reports for two clients gives
        // "3 Berichte · 2 Klienten". Exactly one report shows "1 fertiger Bericht" without a
        // client count, and zero jobs reads "0 neue Aufträge".
        var clientCount = _allReports.Select(r => ReportCatalogService.ComputeClientKey(r.Report)).Distinct().Count();
        HomeCardReportsText.Text = pendingJobs.Count == 1
            ? "1 neuer Auftrag"
            : $"{pendingJobs.Count} neue Aufträge";
        HomeCardReportsSub.Text = _allReports.Count == 1
            ? "1 fertiger Bericht"
            : $"{_allReports.Count} Berichte · {clientCount} {(clientCount == 1 ? "Klient" : "Klienten")}";

        // Passes the current report's id so the selection survives the reload if that report is
        // still in the filtered list.
        ApplyReportFilters(preserveSelectionId: _selectedReport?.Report.ReportId);

        // The first matching branch decides the outcome. It selects the first pending job,
        // switches to the report segment when no jobs remain but reports exist, selects the first
        // report, or shows the empty detail state.
        if (_showingPendingSegment && pendingJobs.Count > 0 && PendingJobsListBox.SelectedIndex < 0)
        {
            PendingJobsListBox.SelectedIndex = 0;
        }
        else if (_showingPendingSegment && pendingJobs.Count == 0 && _allReports.Count > 0)
        {
            SelectReportSegment(showPending: false);
            if (GeneratedReportsListBox.Items.Count > 0 && GeneratedReportsListBox.SelectedIndex < 0)
            {
                GeneratedReportsListBox.SelectedIndex = 0;
            }

            // This branch returns early, so the home next-step hint is not updated on this path.
            return;
        }
        else if (!_showingPendingSegment && GeneratedReportsListBox.Items.Count > 0 && GeneratedReportsListBox.SelectedIndex < 0)
        {
            GeneratedReportsListBox.SelectedIndex = 0;
        }
        else if (!_showingPendingSegment && GeneratedReportsListBox.Items.Count == 0)
        {
            ShowReportDetailState("empty");
        }
        else if (_showingPendingSegment && pendingJobs.Count == 0)
        {
            ShowReportDetailState("empty");
        }

        UpdateHomeNextStepHint();
    }

    /// <summary>
    /// Wendet Kunden-/Status-/Textsuch-Filter auf die Berichtsliste an und setzt
    /// <see cref="GeneratedReportsListBox"/>, die Zähler der Status-Knöpfe und den Listenhinweis
    /// aus derselben Filter-Logik (<see cref="ReportCatalogService.FilterReports"/>).
    /// </summary>
    private void ApplyReportFilters(string? preserveSelectionId = null)
    {
        // The null-conditionals let this run even while the search box is null.
        var searchText = ReportSearchTextBox?.Text?.Trim() ?? string.Empty;

        // Platzhalter und Löschen-Knopf der Suchzeile je nach Suchtext ein- oder ausblenden.
        if (ReportSearchPlaceholder is not null)
        {
            ReportSearchPlaceholder.Visibility = string.IsNullOrEmpty(searchText) ? Visibility.Visible : Visibility.Collapsed;
        }

        if (ReportSearchClearButton is not null)
        {
            ReportSearchClearButton.Visibility = string.IsNullOrEmpty(searchText) ? Visibility.Collapsed : Visibility.Visible;
        }

        // Zähler der Status-Knöpfe (Alle/Entwürfe/Freig.) bezogen auf den aktuellen Klienten und Suchtext.
        var scopedReports = ReportCatalogService.FilterReports(_allReports, _selectedClientKey, ReportStatusFilter.All, searchText);
        // These counts use the All status filter, so they ignore the current status choice, and
        // any report that is not approved counts as a draft. Example: 5 matching reports with 2
        // approved show Alle (5), Entwürfe (3) and Freig. (2).
        var scopedApproved = scopedReports.Count(x => x.IsApproved);
        var scopedDraft = scopedReports.Count - scopedApproved;
        FilterAllReportsButton.Content = $"Alle ({scopedReports.Count})";
        FilterDraftReportsButton.Content = $"Entwürfe ({scopedDraft})";
        FilterApprovedReportsButton.Content = $"Freig. ({scopedApproved})";
        UpdateReportStatusFilterStyles();

        var filtered = ReportCatalogService.FilterReports(_allReports, _selectedClientKey, _reportStatusFilter, searchText);
        GeneratedReportsListBox.ItemsSource = filtered;

        // The list hint and the fallback selection apply only while the report segment is shown.
        // In the pending segment the report list is refilled without changing its hint or
        // selection.
        if (!_showingPendingSegment)
        {
            MasterListHintText.Text = filtered.Count switch
            {
                0 => "Keine Berichte für diesen Filter gefunden.",
                var n => $"{n} {(n == 1 ? "Bericht" : "Berichte")} angezeigt"
            };
        }

        if (!string.IsNullOrWhiteSpace(preserveSelectionId))
        {
            var match = filtered.FirstOrDefault(x => string.Equals(x.Stored.Report.ReportId, preserveSelectionId, StringComparison.Ordinal));
            // A preserved report that is still in the filtered list is reselected, and the method
            // returns without choosing the first row.
            if (match is not null)
            {
                GeneratedReportsListBox.SelectedItem = match;
                return;
            }
        }

        if (!_showingPendingSegment)
        {
            if (filtered.Count > 0)
            {
                GeneratedReportsListBox.SelectedIndex = 0;
            }
            else
            {
                ShowReportDetailState("empty");
            }
        }
    }

    private void ReportSearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Skipped while RefreshLocalLists rebuilds the lists, because that method applies the
        // filters itself afterwards.
        if (_suppressReportFilterEvents)
        {
            return;
        }

        ApplyReportFilters(preserveSelectionId: _selectedReport?.Report.ReportId);
    }

    private void ReportSearchClearButton_Click(object sender, RoutedEventArgs e)
    {
        // Clearing a non-empty text raises TextChanged, which refilters the list.
        ReportSearchTextBox.Text = string.Empty;
        ReportSearchTextBox.Focus();
    }

    private void ClientFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressReportFilterEvents)
        {
            return;
        }

        if (ClientFilterComboBox.SelectedItem is ClientDossierOption option)
        {
            // Stores the chosen key and refilters. The reset button is shown only when a specific
            // client is chosen.
            _selectedClientKey = option.ClientKey;
            ResetClientFilterButton.Visibility = option.IsAllClientsOption ? Visibility.Collapsed : Visibility.Visible;
            ApplyReportFilters(preserveSelectionId: _selectedReport?.Report.ReportId);
        }
    }

    private void ResetClientFilterButton_Click(object sender, RoutedEventArgs e)
    {
        // Selecting index 0 raises the picker's SelectionChanged when the index actually changes,
        // and that handler sets the key from item 0 and refilters. With an empty picker, only the
        // key is set.
        _selectedClientKey = ReportCatalogService.AllClientsKey;
        if (ClientFilterComboBox.Items.Count > 0)
        {
            ClientFilterComboBox.SelectedIndex = 0;
        }
    }

    private void FilterAllReportsButton_Click(object sender, RoutedEventArgs e)
    {
        _reportStatusFilter = ReportStatusFilter.All;
        ApplyReportFilters(preserveSelectionId: _selectedReport?.Report.ReportId);
    }

    private void FilterDraftReportsButton_Click(object sender, RoutedEventArgs e)
    {
        _reportStatusFilter = ReportStatusFilter.Draft;
        ApplyReportFilters(preserveSelectionId: _selectedReport?.Report.ReportId);
    }

    private void FilterApprovedReportsButton_Click(object sender, RoutedEventArgs e)
    {
        _reportStatusFilter = ReportStatusFilter.Approved;
        ApplyReportFilters(preserveSelectionId: _selectedReport?.Report.ReportId);
    }

    private void UpdateReportStatusFilterStyles()
    {
        // Guarded because this can run while the buttons are still null. Exactly one of the three
        // buttons is marked active.
        if (FilterAllReportsButton is null)
        {
            return;
        }

        ApplySegmentState(FilterAllReportsButton, _reportStatusFilter == ReportStatusFilter.All);
        ApplySegmentState(FilterDraftReportsButton, _reportStatusFilter == ReportStatusFilter.Draft);
        ApplySegmentState(FilterApprovedReportsButton, _reportStatusFilter == ReportStatusFilter.Approved);
    }
}
