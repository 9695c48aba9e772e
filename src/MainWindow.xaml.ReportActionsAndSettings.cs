/*
 * Handles the main window's report actions, keyboard shortcuts and settings pages. Most action
 * handlers share one pattern: take the list box's multi-selection, fall back to the single
 * _selectedReport or _selectedPendingJob, confirm before removing anything, act through the store,
 * inbox or sync service, then refresh the lists and report the outcome with SetFooter.
 * MainWindow_PreviewKeyDown routes shortcuts to these same handlers. It gates them on _activeNav,
 * _showingPendingSegment and text-input focus, so a shortcut behaves like its button. Settings
 * move between the _settings record and the controls through PopulateSettingsUi and
 * SaveSettingsButton_Click.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using Microsoft.Win32;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;
using QRCoder;

namespace PribeTro.Windows;
public partial class MainWindow : Window
{
    /// <summary>
    /// Exports statistics for the reports currently shown in the list, so an active client or
    /// search filter narrows the workbook; an empty view falls back to every stored report. Any
    /// failure in building or writing the file is caught and shown both in the footer and in a
    /// warning box.
    /// </summary>
    private void ExportAnalyticsXlsxButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Auswertungsbasis: angezeigte Berichte oder gesamter Tresor
            var targetReports = GeneratedReportsListBox.Items.OfType<ReportCardViewModel>().Select(x => x.Stored).ToList();
            if (targetReports.Count == 0)
            {
                targetReports = _allReports.ToList();
            }

            if (targetReports.Count == 0)
            {
                MessageBox.Show("Es sind noch keine Berichte für eine Auswertung vorhanden.", "Excel-Auswertung", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Created before the dialog opens so that InitialDirectory points at a folder that
            // exists.
            Directory.CreateDirectory(PortableStoragePaths.VaultExportsDir);

            // The title of the selected client option goes into the workbook; with nothing
            // selected the text "Alle Klienten" is used.
            string clientFilterName = (ClientFilterComboBox.SelectedItem as PribeTro.Windows.Services.ClientDossierOption)?.DisplayTitle ?? "Alle Klienten";
            var saveDialog = new SaveFileDialog
            {
                Title = "Praxis- & Berichtsauswertung als Excel (.xlsx) speichern",
                Filter = "Excel-Arbeitsmappe (*.xlsx)|*.xlsx",
                InitialDirectory = PortableStoragePaths.VaultExportsDir,
                FileName = $"PribeTro_Auswertung_{DateTime.Now:yyyyMMdd_HHmm}.xlsx"
            };

            // ShowDialog returns a nullable bool, so Cancel or closing the dialog (false or null)
            // returns without writing.
            if (saveDialog.ShowDialog() != true) return;

            SetFooter("Erstelle Excel-Auswertung (.xlsx) mit Live-Formeln via CleanSheet...");
            // The whole workbook is built in memory before any file is touched, so a failure here
            // leaves an existing file at the chosen path unchanged.
            byte[] bytes = _cleanOfficeSuite.ExportPracticeAnalyticsToXlsx(targetReports, clientFilterName);
            File.WriteAllBytes(saveDialog.FileName, bytes);

            SetFooter($"Auswertung gespeichert: {Path.GetFileName(saveDialog.FileName)} ({targetReports.Count} Berichte)");
            CleanOfficeSuiteService.OpenFileOrRevealInExplorer(saveDialog.FileName);
        }
        catch (Exception ex)
        {
            SetFooter("Excel-Auswertung fehlgeschlagen: " + ex.Message);
            MessageBox.Show($"Die Excel-Auswertung konnte nicht erstellt werden:\n\n{ex.Message}", "Excel-Auswertung (CleanSheet)", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copies the editor text, which may hold unsaved edits, rather than the stored report body.
    /// </summary>
    private void CopyReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;
        string textToCopy = ReportBodyEditorTextBox.Text ?? _selectedReport.Report.Body;
        if (ShowCitationsCheckBox?.IsChecked != true)
        {
            // With citations hidden, markers of the form "[cf-...]" are removed together with the
            // whitespace before them, e.g. "Befund [cf-a] bleibt." becomes "Befund bleibt.".
            textToCopy = System.Text.RegularExpressions.Regex.Replace(textToCopy, @"\s*\[cf-[^\]]+\]", string.Empty);
        }

        // Trim drops leading and trailing whitespace, including any left behind where a marker
        // ended the text.
        Clipboard.SetText(textToCopy.Trim());
        SetFooter("Berichtstext wurde in die Zwischenablage kopiert.");
    }

    private void PrintReportButton_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedReport is null) return;

        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true) return;

        // A fixed light palette is used whatever the window theme, so the printout is always dark
        // text on a white page.
        var docTheme = new MarkdownFlowDocumentRenderer.ThemePalette(
            TextPrimary: new SolidColorBrush(Color.FromRgb(29, 29, 31)),
            TextSecondary: new SolidColorBrush(Color.FromRgb(71, 85, 105)),
            TextMuted: new SolidColorBrush(Color.FromRgb(100, 116, 139)),
            AccentPrimary: new SolidColorBrush(Color.FromRgb(0, 90, 181)),
            AccentSoft: new SolidColorBrush(Color.FromRgb(232, 242, 252)),
            BorderSubtle: new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BgSubtle: new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            BgCard: Brushes.White);

        var originalText = ReportBodyEditorTextBox.Text ?? _selectedReport.Report.Body;
        // The checkbox decides whether citation markers stay in the printout, matching the
        // behaviour of the copy button.
        var doc = MarkdownFlowDocumentRenderer.Render(originalText, docTheme, ShowCitationsCheckBox?.IsChecked == true);

        doc.PageHeight = printDialog.PrintableAreaHeight;
        doc.PageWidth = printDialog.PrintableAreaWidth;
        // Padding is in device-independent units of 1/96 inch, so 54 gives margins of 0.5625 inch
        // on every side.
        doc.PagePadding = new Thickness(54);
        // An infinite column width keeps one full-width column; FlowDocument otherwise splits a
        // wide page into several columns.
        doc.ColumnWidth = double.PositiveInfinity;

        IDocumentPaginatorSource paginatorSource = doc;
        var paginator = paginatorSource.DocumentPaginator;

        // Title and client name together form the job name shown in the print queue.
        printDialog.PrintDocument(paginator, _selectedReport.Report.Title + " – " + _selectedReport.Report.ClientName);
        SetFooter("Bericht wurde an den Drucker gesendet.");
    }

    /// <summary>
    /// Deletes the list's multi-selection or, if nothing is selected there, the report open in the
    /// detail view.
    /// </summary>
    private void DeleteReportButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedItems = GeneratedReportsListBox.SelectedItems.OfType<ReportCardViewModel>().Select(x => x.Stored).ToList();
        if (selectedItems.Count == 0 && _selectedReport is not null)
        {
            selectedItems.Add(_selectedReport);
        }
        if (selectedItems.Count == 0) return;

        string msg; string title;
        if (selectedItems.Count == 1)
        {
            var r = selectedItems[0].Report;
            msg = $"Möchten Sie den Bericht „{r.Title}“ ({r.ClientName}) wirklich dauerhaft aus dem lokalen Tresor löschen?";
            title = "Bericht löschen";
        }
        else
        {
            // The prompt lists at most five reports; with eight selected it shows five lines plus
            // "… und 3 weitere".
            var names = string.Join("\n", selectedItems.Take(5).Select(x => $"• {x.Report.Title} ({x.Report.ClientName})"));
            if (selectedItems.Count > 5) names += $"\n• … und {selectedItems.Count - 5} weitere";
            msg = $"Möchten Sie wirklich {selectedItems.Count} ausgewählte Berichte dauerhaft aus dem lokalen Tresor löschen?\n\n{names}";
            title = $"{selectedItems.Count} Berichte löschen";
        }

        var confirm = MessageBox.Show(msg, title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        // The open report is dropped before deletion, while the captured selectedItems list still
        // drives the loop and the footer text afterwards.
        _selectedReport = null;
        foreach (var item in selectedItems)
        {
            // Each report is removed through the store by its file path, one at a time.
            _reportStore.Delete(item.FilePath);
        }
        RefreshLocalLists();
        SetFooter(selectedItems.Count == 1 ? $"Bericht „{selectedItems[0].Report.Title}“ wurde gelöscht." : $"{selectedItems.Count} Berichte wurden dauerhaft aus dem Tresor gelöscht.");
    }

    /// <summary>
    /// Follows the same select, confirm and delete sequence as report deletion, applied to pending
    /// jobs through the inbox service.
    /// </summary>
    private void DeleteSelectedPendingJobsButton_Click(object sender, RoutedEventArgs e)
    {
        var selectedJobs = PendingJobsListBox.SelectedItems.OfType<PendingJobCardViewModel>().Select(x => x.Stored).ToList();
        if (selectedJobs.Count == 0 && _selectedPendingJob is not null)
        {
            selectedJobs.Add(_selectedPendingJob);
        }
        if (selectedJobs.Count == 0) return;

        string msg = selectedJobs.Count == 1 
            ? $"Möchten Sie den offenen Auftrag für „{selectedJobs[0].ClientName}“ wirklich löschen?" 
            : $"Möchten Sie wirklich {selectedJobs.Count} ausgewählte offene Aufträge löschen?";

        var confirm = MessageBox.Show(msg, "Aufträge löschen", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        _selectedPendingJob = null;
        foreach (var job in selectedJobs)
        {
            _inboxService.DeleteJob(job.FilePath);
        }
        RefreshLocalLists();
        SetFooter(selectedJobs.Count == 1 ? "1 offener Auftrag wurde gelöscht." : $"{selectedJobs.Count} offene Aufträge wurden gelöscht.");
    }

    /// <summary>
    /// Sends the selected reports, or the open one when none are selected, to the paired phone;
    /// nothing is sent while the sync server reports no connection.
    /// </summary>
    private async void SendReportToPhoneButton_Click(object sender, RoutedEventArgs e)
    {
        var reports = GeneratedReportsListBox.SelectedItems.OfType<ReportCardViewModel>().Select(x => x.Stored.Report).ToList();
        if (reports.Count == 0 && _selectedReport is not null)
        {
            reports.Add(_selectedReport.Report);
        }
        if (reports.Count == 0) return;

        if (!_syncServer.IsConnected)
        {
            MessageBox.Show("Es ist aktuell kein Smartphone verbunden. Öffnen Sie kurz die PribeTro-App auf Ihrem Handy.", "Auf Handy anzeigen");
            return;
        }

        try
        {
            // The footer shows the count returned by the sync server, not the number of reports
            // passed in.
            int count = await _syncServer.DeliverGeneratedReportsAsync(reports);
            SetFooter($"{count} Bericht(e) sicher an Ihr Smartphone übertragen.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Übertragungsfehler", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// True while a text box, rich text box or password box has keyboard focus, so keys such as
    /// Delete or Escape keep their editing meaning there.
    /// </summary>
    private static bool IsTextInputFocused() =>
        Keyboard.FocusedElement is TextBoxBase or PasswordBox;

    /// <summary>
    /// Runs on the tunnelling preview pass, so shortcuts are seen before the focused control
    /// handles the key. Ctrl chords are checked first, then Alt navigation, then F5. The list
    /// shortcuts come last and act only on the reports page with no text field focused.
    /// </summary>
    private async void MainWindow_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        var mods = Keyboard.Modifiers;
        bool alt = mods.HasFlag(ModifierKeys.Alt);
        bool shift = mods.HasFlag(ModifierKeys.Shift);
        bool ctrl = mods.HasFlag(ModifierKeys.Control);
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; without this
        // Alt+↓ would never match.
        var key = e.Key == System.Windows.Input.Key.System ? e.SystemKey : e.Key;

        // Ctrl+Alt combinations are excluded, which also keeps AltGr (reported as Ctrl+Alt) from
        // triggering these shortcuts.
        if (ctrl && !alt)
        {
            switch (key)
            {
                case System.Windows.Input.Key.D1 when !shift:
                    SelectNav("home");
                    e.Handled = true;
                    return;
                case System.Windows.Input.Key.D2 when !shift:
                    SelectNav("reports");
                    e.Handled = true;
                    return;
                case System.Windows.Input.Key.D3 when !shift:
                    SelectNav("devices");
                    e.Handled = true;
                    return;
                // The when guard covers both keys, so Ctrl+4 and Ctrl+, open settings, but not
                // together with Shift.
                case System.Windows.Input.Key.D4 or System.Windows.Input.Key.OemComma when !shift:
                    SelectNav("settings");
                    e.Handled = true;
                    return;
                case System.Windows.Input.Key.D when shift:
                    // Ctrl+Shift+D toggles between the dark and light theme by passing the inverse
                    // of _isDarkTheme.
                    ApplyTheme(!_isDarkTheme, true);
                    e.Handled = true;
                    return;
                case System.Windows.Input.Key.F when !shift:
                    SelectNav("reports");
                    // Switches to the report segment first, so the search box is focused on the
                    // reports list even if pending jobs were showing.
                    SelectReportSegment(showPending: false);
                    ReportSearchTextBox.Focus();
                    ReportSearchTextBox.SelectAll();
                    e.Handled = true;
                    return;
                case System.Windows.Input.Key.R when !shift:
                    // Ctrl+R and F5 call the same job pull with false.
                    e.Handled = true;
                    await PullAndOptionallyProcessJobsAsync(false);
                    return;
                case System.Windows.Input.Key.S when !shift: // Ctrl+S: Berichtstext bzw. Einstellungen speichern
                    // Ctrl+S saves the report body only when a report is open in the report
                    // segment, and the settings only on the settings page. On any other page the
                    // key stays unhandled but processing still ends here.
                    if (_activeNav == "reports" && !_showingPendingSegment && _selectedReport is not null)
                    {
                        SaveReportBodyEditsButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                    else if (_activeNav == "settings")
                    {
                        SaveSettingsButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                    return;
                case System.Windows.Input.Key.P when !shift: // Ctrl+P: Bericht drucken
                    // Uses the same gate as Ctrl+S, so printing needs an open report on the report
                    // segment.
                    if (_activeNav == "reports" && !_showingPendingSegment && _selectedReport is not null)
                    {
                        PrintReportButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                    return;
                case System.Windows.Input.Key.Enter when !shift: // Ctrl+Enter: Freigeben & (Word-/PDF-)Bericht exportieren
                    if (_activeNav == "reports" && !_showingPendingSegment && _selectedReport is not null)
                    {
                        ApproveAndExportButton_Click(this, new RoutedEventArgs());
                        e.Handled = true;
                    }
                    return;
            }
        }

        // "Tagesabschluss": Ungeprüfte Entwürfe gezielt durchspringen & freigeben
        // (Alt+↓ = nächster offener Bericht im Filter, Alt+↑ = vorheriger)
        if (alt && !ctrl && _activeNav == "reports" && !_showingPendingSegment)
        {
            // Alt+↓ and Alt+↑ act only in the report segment of the reports page; other Alt keys
            // fall through to the checks below.
            if (key == System.Windows.Input.Key.Down || key == System.Windows.Input.Key.Up)
            {
                NavigateUnapprovedDraft(forward: key == System.Windows.Input.Key.Down);
                e.Handled = true;
                return;
            }
        }

        // F5 is checked before the focus test, so it works on every page and even while a text box
        // has focus.
        if (key == System.Windows.Input.Key.F5 && !alt && !ctrl)
        {
            e.Handled = true;
            await PullAndOptionallyProcessJobsAsync(false);
            return;
        }

        // Everything below needs the reports page and no focused text input, so Ctrl+A, Delete and
        // Escape keep their normal editing meaning inside text boxes.
        if (_activeNav != "reports" || IsTextInputFocused()) return;

        // Ctrl+A: Alle angezeigten offenen Aufträge / Berichte markieren
        if (ctrl && !shift && !alt && key == System.Windows.Input.Key.A)
        {
            // Selects all items of whichever list is visible; e.Handled is set even when that list
            // is empty.
            if (_showingPendingSegment)
            {
                if (PendingJobsListBox.Items.Count > 0)
                {
                    PendingJobsListBox.SelectAll();
                    PendingJobsListBox.Focus();
                    SetFooter($"Alle {PendingJobsListBox.Items.Count} offenen Aufträge markiert (Entf zum Löschen).");
                }
            }
            else
            {
                if (GeneratedReportsListBox.Items.Count > 0)
                {
                    GeneratedReportsListBox.SelectAll();
                    GeneratedReportsListBox.Focus();
                    SetFooter($"Alle {GeneratedReportsListBox.Items.Count} angezeigten Berichte markiert (Entf zum Löschen).");
                }
            }
            e.Handled = true;
            return;
        }

        // Entf: Ausgewählte Aufträge / Berichte löschen
        if (key == System.Windows.Input.Key.Delete && !alt && !ctrl)
        {
            // Delete goes to the handler of the visible segment; both handlers ask for
            // confirmation before removing anything.
            if (_showingPendingSegment)
            {
                DeleteSelectedPendingJobsButton_Click(this, new RoutedEventArgs());
            }
            else
            {
                DeleteReportButton_Click(this, new RoutedEventArgs());
            }
            e.Handled = true;
            return;
        }

        // Esc: Filter löschen / Auswahl aufheben
        if (key == System.Windows.Input.Key.Escape && !alt && !ctrl)
        {
            // Escape first collapses a multi-selection and otherwise clears the report search.
            // With one or no item selected and an empty search it does nothing and leaves the key
            // unhandled.
            if (_showingPendingSegment && PendingJobsListBox.SelectedItems.Count > 1)
            {
                ClearListSelectionButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (!_showingPendingSegment && GeneratedReportsListBox.SelectedItems.Count > 1)
            {
                ClearListSelectionButton_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
            else if (!_showingPendingSegment && !string.IsNullOrEmpty(ReportSearchTextBox.Text))
            {
                ReportSearchTextBox.Text = string.Empty;
                e.Handled = true;
            }
        }
    }

    private void SetTabPracticeBtn_Click(object sender, RoutedEventArgs e) => SelectSettingsSubTab("practice");
    private void SetTabLicenseBtn_Click(object sender, RoutedEventArgs e) => SelectSettingsSubTab("license");
    private void SetTabVaultBtn_Click(object sender, RoutedEventArgs e) => SelectSettingsSubTab("vault");

    /// <summary>
    /// Shows exactly one of the three settings panels and records the tab in _activeSettingsSubTab,
    /// which UpdateSettingsSubTabStyles reads to highlight the matching button; an unknown tab name
    /// hides all three.
    /// </summary>
    private void SelectSettingsSubTab(string tab)
    {
        _activeSettingsSubTab = tab;
        SettingsPracticePanel.Visibility = tab == "practice" ? Visibility.Visible : Visibility.Collapsed;
        SettingsLicensePanel.Visibility = tab == "license" ? Visibility.Visible : Visibility.Collapsed;
        SettingsVaultPanel.Visibility = tab == "vault" ? Visibility.Visible : Visibility.Collapsed;
        UpdateSettingsSubTabStyles();
    }

    private void UpdateSettingsSubTabStyles()
    {
        ApplySegmentState(SetTabPracticeBtn, _activeSettingsSubTab == "practice");
        ApplySegmentState(SetTabLicenseBtn, _activeSettingsSubTab == "license");
        ApplySegmentState(SetTabVaultBtn, _activeSettingsSubTab == "vault");
    }

    /// <summary>
    /// Copies the stored settings into the settings controls and also into the approver name field.
    /// </summary>
    private void PopulateSettingsUi()
    {
        SettingsDradeVioDirTextBox.Text = _settings.DradeVioInstallDirectory;
        SettingsAutoStartDradeVioCheckBox.IsChecked = _settings.AutoStartDradeVioClinicalService;
        SettingsAutoProcessJobsCheckBox.IsChecked = _settings.AutoProcessPulledJobs;
        SettingsTherapistNameTextBox.Text = _settings.TherapistName;
        // A blank stored server URL shows a built-in default address instead of an empty field.
        SettingsLicenseServerUrlTextBox.Text = string.IsNullOrWhiteSpace(_settings.LicenseServerBaseUrl) ? "https://activation.vendor.example" : _settings.LicenseServerBaseUrl;
        SettingsDarkModeCheckBox.IsChecked = _settings.UseDarkTheme;
        ApproverNameTextBox.Text = _settings.TherapistName;
        // The license customer name is filled only when empty, so text already typed there is
        // kept.
        if (string.IsNullOrWhiteSpace(LicenseCustomerNameTextBox.Text)) LicenseCustomerNameTextBox.Text = _settings.TherapistName;
        SelectComboByTag(SettingsModalityComboBox, _settings.DefaultTherapyModality);
        SelectComboByTag(SettingsAgeGroupComboBox, _settings.DefaultAgeGroup);
        SelectComboByTag(SettingsLanguageComboBox, _settings.ReportLanguage);
        // A blank style profile selects "BALANCED", the same fallback used when saving.
        SelectComboByTag(SettingsStyleProfileComboBox, string.IsNullOrWhiteSpace(_settings.ReportStyleProfile) ? "BALANCED" : _settings.ReportStyleProfile);
        SettingsPracticeQualificationTextBox.Text = _settings.PracticeQualification;
        SettingsPracticeAddressTextBox.Text = _settings.PracticeAddress;
        SettingsPracticeContactTextBox.Text = _settings.PracticeContact;
        SettingsPracticeLanrTextBox.Text = _settings.PracticeLanrBsnr;
        SettingsPracticeLogoTextBox.Text = _settings.PracticeLogoPath;
        SettingsPvsExchangeDirTextBox.Text = _settings.PvsExchangeDirectory;
    }

    private async void SaveSettingsButton_Click(object sender, RoutedEventArgs e)
    {
        // Builds a new record with a with expression, so any property not read from the controls
        // keeps its stored value. The second argument of ReadComboTag is the fallback when no tag
        // is found, e.g. "VT" for the modality.
        _settings = _settings with
        {
            DradeVioInstallDirectory = SettingsDradeVioDirTextBox.Text.Trim(),
            AutoStartDradeVioClinicalService = SettingsAutoStartDradeVioCheckBox.IsChecked == true,
            AutoProcessPulledJobs = SettingsAutoProcessJobsCheckBox.IsChecked == true,
            DefaultTherapyModality = ReadComboTag(SettingsModalityComboBox, "VT"),
            DefaultAgeGroup = ReadComboTag(SettingsAgeGroupComboBox, "ADULT"),
            ReportLanguage = ReadComboTag(SettingsLanguageComboBox, "de"),
            TherapistName = SettingsTherapistNameTextBox.Text.Trim(),
            LicenseServerBaseUrl = SettingsLicenseServerUrlTextBox.Text.Trim(),
            UseDarkTheme = SettingsDarkModeCheckBox.IsChecked == true,
            PracticeQualification = SettingsPracticeQualificationTextBox.Text.Trim(),
            PracticeAddress = SettingsPracticeAddressTextBox.Text.Trim(),
            PracticeContact = SettingsPracticeContactTextBox.Text.Trim(),
            PracticeLanrBsnr = SettingsPracticeLanrTextBox.Text.Trim(),
            PracticeLogoPath = SettingsPracticeLogoTextBox.Text.Trim(),
            ReportStyleProfile = ReadComboTag(SettingsStyleProfileComboBox, "BALANCED"),
            PvsExchangeDirectory = SettingsPvsExchangeDirTextBox.Text.Trim()
        };

        // Saves first, so the approver field and the home hint then reflect the new therapist
        // name.
        _settingsService.Save(_settings);
        ApproverNameTextBox.Text = _settings.TherapistName;
        UpdateHomeNextStepHint();
        SetFooter("Ihre Praxis-, Briefpapier- und Systemeinstellungen wurden sicher gespeichert.");
        // The clinical service check receives the newly saved auto-start flag; because the handler
        // is async void, a Ctrl+S caller does not wait for it.
        await CheckDradeVioAsync(_settings.AutoStartDradeVioClinicalService);
    }

    /// <summary>
    /// Only writes the chosen path into the text box; it becomes part of the settings when they are
    /// saved.
    /// </summary>
    private void BrowsePracticeLogoButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Praxis-Logo für Word-Briefpapier auswählen",
            Filter = "Bilddateien (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg"
        };
        if (dialog.ShowDialog() == true)
        {
            SettingsPracticeLogoTextBox.Text = dialog.FileName;
        }
    }

    /// <summary>
    /// Like the logo picker, it only fills the text box, and the folder is stored on the next save.
    /// </summary>
    private void BrowsePvsExchangeDirButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Austauschordner Ihrer Praxissoftware (GDT / BDT) auswählen"
        };
        if (dialog.ShowDialog() == true)
        {
            SettingsPvsExchangeDirTextBox.Text = dialog.FolderName;
        }
    }

    /// <summary>
    /// Selects the next or previous unapproved report in the displayed list, wrapping around the
    /// ends. With five items, going forward from index 3 checks 4, 0, 1, 2 and then 3; with no
    /// selection (start -1) a forward search begins at 0.
    /// </summary>
    private void NavigateUnapprovedDraft(bool forward)
    {
        var reports = GeneratedReportsListBox.Items.OfType<ReportCardViewModel>().ToList();
        if (reports.Count == 0) return;

        int start = GeneratedReportsListBox.SelectedIndex;
        int n = reports.Count;
        // A backward search with no selection starts from n, so the first index checked is n-1,
        // the last item.
        if (start < 0 && !forward) start = n;
        for (int step = 1; step <= n; step++)
        {
            // Adding n before the modulo keeps the index non-negative: backward from 0 with n = 5
            // gives (0 - 1 + 5) % 5 = 4.
            int idx = forward ? (start + step + n) % n : (start - step + n) % n;
            if (!reports[idx].IsApproved)
            {
                GeneratedReportsListBox.SelectedIndex = idx;
                GeneratedReportsListBox.ScrollIntoView(reports[idx]);
                // The remaining count includes the draft just selected.
                int open = reports.Count(x => !x.IsApproved);
                SetFooter($"Tagesabschluss: noch {open} ungeprüfte {(open == 1 ? "Entwurf" : "Entwürfe")} (Strg+Enter = Freigeben, Alt+↓ = Nächster)");
                return;
            }
        }

        // Reached only after all n positions, including the current one, turned out to be
        // approved.
        SetFooter("Alle angezeigten Berichte sind bereits geprüft und freigegeben.");
    }

    private void OpenVaultFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // Created first so that Explorer opens the folder even before anything has been stored.
        Directory.CreateDirectory(PortableStoragePaths.DataRoot);
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", PortableStoragePaths.DataRoot)
        {
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Writes the consent form PDF into the exports folder and opens it with the default
    /// application for printing.
    /// </summary>
    private void PrintPatientConsentPdfButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A name typed in settings is used even if not yet saved; the stored name is the
            // fallback.
            string therapistNameForPdf = SettingsTherapistNameTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(therapistNameForPdf)) therapistNameForPdf = _settings.TherapistName.Trim();

            // The file name is fixed, so each run replaces the form written before.
            string outPath = Path.Combine(PortableStoragePaths.VaultExportsDir, "PribeTro-Patienten-Einwilligung.pdf");
            PatientConsentPdfGenerator.WriteConsentPdfToFile(outPath, therapistNameForPdf);

            // UseShellExecute opens the PDF with the application associated with the file type.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outPath) { UseShellExecute = true });
            SetFooter("Patienten-Einwilligung (1-Seiten-DIN-A4-PDF) erstellt und zum Drucken geöffnet.");
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show("PDF konnte nicht erstellt werden: " + ex.Message, "Patienten-Einwilligung", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
