/*
 * Checks whether the local DradeVio engine is ready, can start an installed but stopped service,
 * and shows the result in the sidebar, the setup wizard, the home card and the job buttons.
 * CheckDradeVioAsync is the single path through this code. It fetches a status and may replace it
 * with the result of a start attempt. It then stores that status in _dradeVioStatus and paints the
 * UI from it. Only when the engine is ready does it pull the engine's templates into the
 * report-type store. Progress and outcomes are reported through the footer.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows;

/// <summary>
/// DradeVio integration: prerequisite detection, sidebar/wizard status, template loading and
/// the "start engine" flow for the locally installed services.
/// </summary>
public partial class MainWindow
{
    private async void StartEngineButton_Click(object sender, RoutedEventArgs e)
    {
        // Explicit user action: a stopped service may be started automatically here.
        await CheckDradeVioAsync(allowAutoStart: true);
    }

    /// <summary>
    /// With allowAutoStart false the check only reports, so a stopped service ends up in the paused
    /// state with a visible start button.
    /// </summary>
    private async Task CheckDradeVioAsync(bool allowAutoStart)
    {
        SetFooter("Prüfe lokale Secure Local KI...");
        var status = await _dradeVioPrerequisite.CheckStatusAsync(_settings.DradeVioInstallDirectory);

        // Start the installed but stopped service directly instead of asking the user to do it.
        if (!status.IsReady && allowAutoStart && status.CanAutoStartService)
        {
            // Progress<string> runs SetFooter on the context it was created on, so start-up
            // messages from the service call reach the footer on the UI thread.
            var progress = new Progress<string>(SetFooter);
            // The start attempt's status replaces the first one, so everything below reflects the
            // state after starting, whether the start succeeded or not.
            status = await _dradeVioPrerequisite.EnsureClinicalServiceStartedAsync(
                _settings.DradeVioInstallDirectory, progress);
        }

        // Kept in a field so the latest status is still available after this call ends.
        _dradeVioStatus = status;
        ApplyDradeVioStatusUi(status);

        if (status.IsReady)
        {
            await LoadDradeVioTemplatesAsync(status);
            SetFooter("Secure Local KI ist bereit – alle Berichte werden 100 % lokal erstellt.");
        }
        else
        {
            SetFooter("Secure Local KI noch nicht bereit: " +
                status.Summary);
        }
    }

    private void ApplyDradeVioStatusUi(DradeVioStatus status)
    {
        // Uses the shared color resources so this area matches the rest of the UI.
        var (dotBrush, canStart, label, hint) = status.State switch
        {
            DradeVioPrerequisiteState.Ready =>
                (ResBrush("SuccessColor"), false, "Secure Local KI bereit", $"{status.TemplateCount} Dokumentationsvorlagen lokal"),
            DradeVioPrerequisiteState.InstalledServiceStopped =>
                (ResBrush("WarningColor"), true, "Secure Local KI pausiert", "Klicken Sie auf Starten"),
            _ =>
                (ResBrush("DangerColor"), false, "Secure Local KI fehlt", "Bitte lokal installieren")
        };

        SidebarEngineDot.Fill = dotBrush;
        SidebarEngineStatusText.Text = label;
        SidebarStartEngineButton.Visibility = canStart ? Visibility.Visible : Visibility.Collapsed;

        WizardEngineDot.Fill = dotBrush;
        WizardEngineTitleText.Text = status.IsReady ? "Alles bereit – Secure Local KI läuft lokal" : status.Summary;
        WizardEngineDetailText.Text = status.IsReady
            ? $"Ihre lokale Dokumentations-Engine ist aktiv ({status.TemplateCount} Vorlagen). Keine Cloud, keine Datenweitergabe."
            : status.Detail;
        WizardStartEngineButton.Visibility = canStart ? Visibility.Visible : Visibility.Collapsed;

        HomeCardEngineText.Text = status.IsReady ? "Bereit" : canStart ? "Pausiert" : "Nicht installiert";
        HomeCardEngineText.Foreground = dotBrush;
        HomeCardEngineSub.Text = hint;

        // Processing and approve-and-export need both a ready engine and an entitled license,
        // while the preflight check needs only the engine.
        var hasValidLicense = _licenseService.GetCurrentState().IsActive;
        ProcessJobsButton.IsEnabled = status.IsReady && hasValidLicense;
        PreflightJobButton.IsEnabled = status.IsReady;
        ApproveAndExportButton.IsEnabled = status.IsReady && hasValidLicense;

        UpdateHomeNextStepHint();
    }

    private async Task LoadDradeVioTemplatesAsync(DradeVioStatus status)
    {
        try
        {
            // The client is disposed when the block ends, including when listing throws.
            using var client = _dradeVioPrerequisite.CreateVerifiedClient(status);
            var templates = await client.ListTemplatesAsync(_settings.ReportLanguage);
            // The store sync and the UI refresh run only after listing succeeds, so an exception
            // skips both.
            _reportTypeStore.SyncWithEngineTemplates(templates);
            RefreshReportTypesUi();
        }
        catch
        {
            // Non-fatal: the cached report-type list is kept.
        }
    }
}
