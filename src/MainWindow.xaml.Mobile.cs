/*
 * Drives the devices page. It picks the LAN address that pairing and download QR codes use, shows
 * those QR codes on demand and renders the phone connection status. It also handles watch status
 * and wireless ADB pairing and installation. _activeDeviceQrMode ("pair", "download" or empty) is
 * the shared switch that decides which QR the devices panel shows and what rotation and LAN
 * changes redraw. The sync server holds pairing sessions and connection state, and the APK server
 * holds the time-limited app download. Every pairing change ends in UpdatePhoneConnectionUi, and
 * every on-demand QR ends in the devices panel.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows;

/// <summary>
/// Handy-Verbindung und Google-Watch-Integration: QR-Kopplung, LAN-Auswahl,
/// ADB-Wireless-Debugging und Watch-Status.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Fills the LAN picker and restores the saved address. If no candidate matches SelectedLanIp,
    /// FirstOrDefault returns a default tuple whose idx is 0, so the first candidate is selected.
    /// With no candidates at all, the selection is left untouched.
    /// </summary>
    private void PopulateLanInterfaces()
    {
        var candidates = LanNetworkSelector.GetLanCandidates();
        LanInterfaceComboBox.ItemsSource = candidates;

        if (candidates.Count > 0)
        {
            var selectedIndex = candidates
                .Select((c, idx) => (c, idx))
                .FirstOrDefault(x => string.Equals(x.c.IpAddress, _settings.SelectedLanIp, StringComparison.Ordinal))
                .idx;
            LanInterfaceComboBox.SelectedIndex = selectedIndex;
        }
    }

    /// <summary>
    /// Null when nothing is selected or the item is not a LanInterfaceCandidate. This value is
    /// passed as the address to StartSession, RotatePairingQr and Start.
    /// </summary>
    private string? SelectedLanIp => (LanInterfaceComboBox.SelectedItem as LanInterfaceCandidate)?.IpAddress;

    private void StartPairingServer()
    {
        // Opens a pairing session on the selected address, then shows its QR code and the
        // resulting phone status.
        var info = _syncServer.StartSession(SelectedLanIp);
        RenderPairingInfo(info);
    }

    private void RenderPairingInfo(DesktopPairingSessionInfo info)
    {
        PairingPayloadTextBox.Text = info.QrPayload;
        // The wizard QR always shows the pairing payload. The devices-panel QR is replaced only in
        // pair mode, so an open download QR is not overwritten.
        WizardPairingQrImage.Source = RenderQrBitmap(info.QrPayload);
        if (_activeDeviceQrMode == "pair")
        {
            DevicesActiveQrImage.Source = RenderQrBitmap(info.QrPayload);
        }

        UpdatePhoneConnectionUi(_syncServer.ConnectedDeviceName);
    }

    private void UpdatePhoneConnectionUi(string? deviceName)
    {
        // Nutzt die Farb-Tokens aus den Ressourcen des Fensters.
        var successBrush = ResBrush("SuccessColor");
        var accentBrush = ResBrush("AccentPrimary");
        var muted = ResBrush("TextMuted");
        var secondary = ResBrush("TextSecondary");
        var warning = ResBrush("WarningColor");
        var primary = ResBrush("TextPrimary");

        // The status has three tiers. A connected device name wins; otherwise any stored pairing
        // shows standby; otherwise the phone is shown as not paired. Example: no live connection
        // but two stored pairings gives the accent "Gekoppelt" state, and the count line reads 2.
        var paired = _syncServer.GetPairedDevices().Count;
        if (!string.IsNullOrWhiteSpace(deviceName))
        {
            SidebarPhoneDot.Fill = successBrush;
            SidebarPhoneStatusText.Text = "Verbunden: " + deviceName;
            SidebarPhoneStatusText.Foreground = primary;

            PhoneConnectionStatusText.Text = "Verbunden im Praxis-WLAN: " + deviceName;
            PhoneConnectionStatusText.Foreground = successBrush;

            WizardPairingStatusText.Text = "✓ Verbunden mit " + deviceName + "!";
            WizardPairingStatusText.Foreground = successBrush;

            HomeCardPhoneText.Text = deviceName;
            HomeCardPhoneText.Foreground = successBrush;
            HomeCardPhoneSub.Text = "Verbunden im WLAN";
        }
        else if (paired > 0)
        {
            SidebarPhoneDot.Fill = accentBrush;
            SidebarPhoneStatusText.Text = "Handy gekoppelt (Standby)";
            SidebarPhoneStatusText.Foreground = secondary;

            PhoneConnectionStatusText.Text = "Bereit – öffnet sich PribeTro auf Ihrem Handy, verbindet es sich automatisch.";
            PhoneConnectionStatusText.Foreground = secondary;

            WizardPairingStatusText.Text = "Ein Smartphone ist bereits gekoppelt. Sie können jederzeit weitergehen.";
            WizardPairingStatusText.Foreground = accentBrush;

            HomeCardPhoneText.Text = "Gekoppelt";
            HomeCardPhoneText.Foreground = accentBrush;
            HomeCardPhoneSub.Text = "Verbindet automatisch";
        }
        else
        {
            SidebarPhoneDot.Fill = muted;
            SidebarPhoneStatusText.Text = "Handy nicht verbunden";
            SidebarPhoneStatusText.Foreground = secondary;

            PhoneConnectionStatusText.Text = "Noch kein Smartphone gekoppelt.";
            PhoneConnectionStatusText.Foreground = secondary;

            WizardPairingStatusText.Text = "Warte auf Scan mit Ihrer PribeTro-App...";
            WizardPairingStatusText.Foreground = warning;

            HomeCardPhoneText.Text = "Nicht gekoppelt";
            HomeCardPhoneText.Foreground = warning;
            HomeCardPhoneSub.Text = "Einmal per QR verbinden";
        }

        PairedDevicesCountText.Text = $"Dauerhaft gekoppelte Smartphones: {paired}";
        UpdateHomeNextStepHint();
    }

    private void ShowPairQrOnDemand_Click(object sender, RoutedEventArgs e)
    {
        _activeDeviceQrMode = "pair";
        // Each time the pair QR is shown, a new pairing payload is issued for the selected
        // address.
        var info = _syncServer.RotatePairingQr(SelectedLanIp);
        DevicesActiveQrImage.Source = RenderQrBitmap(info.QrPayload);
        PairingPayloadTextBox.Text = info.QrPayload;
        DevicesQrTitleText.Text = "Smartphone mit diesem PC koppeln";
        DevicesQrHintText.Text = "Öffnen Sie PribeTro auf Ihrem Smartphone, tippen Sie im Tab „Berichte“ auf „PC per QR koppeln“ und halten Sie die Kamera auf diesen Code.";
        DevicesQrPanel.Visibility = Visibility.Visible;
        SetFooter("Kopplungs-QR-Code eingeblendet.");
    }

    private void ShowDownloadQrOnDemand_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Starting the download server can throw; the catch below reports that in a warning
            // box.
            var info = _apkServer.Start(SelectedLanIp);
            if (info.PhoneApk is null)
            {
                // Without a phone APK there is nothing to serve, so the server just started is
                // stopped again and the QR panel and mode stay as they were.
                _apkServer.Stop();
                MessageBox.Show(
                    "Im Ordner Assets\\Mobile liegt aktuell keine Handy-App-Datei (.apk).",
                    "Handy-App laden",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            _activeDeviceQrMode = "download";
            DevicesActiveQrImage.Source = RenderQrBitmap(info.DownloadUrl);
            ApkDownloadUrlTextBox.Text = info.DownloadUrl;
            // Converts bytes to megabytes by dividing by 1024 twice. For example, 52,428,800 bytes
            // shows as 50.0 MB.
            var sizeMb = info.PhoneApk.SizeBytes / 1024.0 / 1024.0;
            DevicesQrTitleText.Text = "PribeTro-App auf Ihr Handy laden";
            // The hint and the footer show the expiry converted from UTC to local hours and
            // minutes.
            DevicesQrHintText.Text =
                $"Scannen Sie diesen Code mit Ihrer normalen Handy-Kamera (im selben WLAN). " +
                $"Dateigröße: {sizeMb:F1} MB · gültig bis {info.ExpiresAtUtc.ToLocalTime():HH:mm} Uhr.";
            DevicesQrPanel.Visibility = Visibility.Visible;
            SetFooter($"App-Download über lokales WLAN aktiv bis {info.ExpiresAtUtc.ToLocalTime():HH:mm} Uhr.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "App-Download konnte nicht gestartet werden: " + ex.Message,
                "Handy-App laden",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void RotateActiveDeviceQr_Click(object sender, RoutedEventArgs e)
    {
        // Rotation reissues whatever is showing. Download mode restarts the download, and any
        // other mode, including empty, shows a fresh pairing QR.
        if (_activeDeviceQrMode == "download")
        {
            ShowDownloadQrOnDemand_Click(sender, e);
            return;
        }

        ShowPairQrOnDemand_Click(sender, e);
    }

    private void HideDevicesQrPanel_Click(object sender, RoutedEventArgs e)
    {
        DevicesQrPanel.Visibility = Visibility.Collapsed;
        // Clearing the mode stops later pairing renders from drawing into the hidden panel. A
        // running download server is stopped together with the panel.
        _activeDeviceQrMode = string.Empty;
        if (_apkServer.GetStatus().IsRunning)
        {
            _apkServer.Stop();
        }
    }

    private void LanInterfaceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var ip = SelectedLanIp;
        // An empty selection leaves the settings and both servers unchanged.
        if (string.IsNullOrWhiteSpace(ip))
        {
            return;
        }

        // The settings record is replaced by a copy carrying the new address, and that copy is
        // saved at once.
        _settings = _settings with { SelectedLanIp = ip };
        _settingsService.Save(_settings);

        // A listening sync server gets a fresh pairing QR for the new address, which is then
        // re-rendered.
        if (_syncServer.IsListening)
        {
            RenderPairingInfo(_syncServer.RotatePairingQr(ip));
        }

        if (_apkServer.GetStatus().IsRunning)
        {
            // While the download server runs, the download QR is rebuilt for the new address. This
            // happens either in the devices panel when it is in download mode, or for the wizard
            // when its visible card is on step 2.
            if (_activeDeviceQrMode == "download")
            {
                ShowDownloadQrOnDemand_Click(sender, new RoutedEventArgs());
            }
            else if (_wizardStep == 2 && GuidedWizardCard.Visibility == Visibility.Visible)
            {
                EnsureApkQrReadyForWizard();
            }
        }
    }

    private void RevokePairedDevicesButton_Click(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(
            "Möchten Sie wirklich alle gespeicherten Smartphone-Kopplungen entfernen? Sie können Ihr Handy danach jederzeit neu per QR-Code verbinden.",
            "Kopplungen widerrufen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // After all pairings are removed, a new pairing QR is rendered and the status is redrawn
        // from the server's current connection and pairing count.
        _syncServer.RevokeAllPairedDevices();
        RenderPairingInfo(_syncServer.RotatePairingQr(SelectedLanIp));
        SetFooter("Alle Smartphone-Kopplungen wurden entfernt.");
    }

    private async void RefreshWatchStatusButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshWatchStatusAsync();
    }

    private async Task RefreshWatchStatusAsync()
    {
        // There are three outcomes: no phone connected, a phone connected but no watch report, or
        // a full watch report. The first two return early with fixed texts.
        if (!_syncServer.IsConnected)
        {
            WatchStatusSummaryText.Text = "Kein Smartphone verbunden";
            WatchStatusDetailText.Text = "Sobald Ihr Smartphone verbunden ist, wird Ihre Google Watch hier automatisch erkannt.";
            WizardWatchStatusText.Text = "Noch kein Smartphone verbunden – Sie können die Uhr jederzeit später verbinden.";
            return;
        }

        var watch = await _syncServer.GetWatchStatusAsync();
        if (watch is null)
        {
            WatchStatusSummaryText.Text = "Noch keine Rückmeldung von der Uhr";
            WatchStatusDetailText.Text = "Öffnen Sie kurz die PribeTro-App auf Ihrem Smartphone.";
            WizardWatchStatusText.Text = "Noch keine Uhr erkannt – kann jederzeit später gekoppelt werden.";
            return;
        }

        // A blank watch name falls back to "Google Watch". "Ready" needs both a connection and the
        // installed app; a connection without the app names the missing app; otherwise no watch is
        // in range.
        var watchName = string.IsNullOrWhiteSpace(watch.WatchName) ? "Google Watch" : watch.WatchName;
        var summary = watch.IsConnected && watch.IsAppInstalled
            ? $"✓ Verbunden: {watchName} (bereit)"
            : watch.IsConnected
                ? $"Bluetooth verbunden: {watchName} (Watch-App fehlt)"
                : "Keine Google Watch per Bluetooth in Reichweite";

        WatchStatusSummaryText.Text = summary;
        WatchStatusDetailText.Text =
            $"Bluetooth in Nähe: {(watch.IsNearby ? "Ja" : "Nein")} · " +
            $"App aktuell: {(watch.IsAppUpToDate ? "Ja" : "Nein")} · " +
            $"Offene Uhr-Aufnahmen: {watch.PendingOfflineSessions}";

        WizardWatchStatusText.Text = summary;
    }

    private async void PairWatchAdbButton_Click(object sender, RoutedEventArgs e)
    {
        WatchAdbLogText.Text = "Kopple Google Watch über WLAN...";
        // Endpoint and code go to the service exactly as typed. The log shows the output on
        // success, and the error plus output on failure.
        var pairResult = await _watchAdbService.PairWirelessWatchAsync(WatchPairEndpointTextBox.Text, WatchPairCodeTextBox.Text);
        WatchAdbLogText.Text = pairResult.Success
            ? "Kopplung erfolgreich: " + pairResult.Output
            : "Fehler: " + pairResult.Error + " " + pairResult.Output;
    }

    private async void InstallWatchApkAdbButton_Click(object sender, RoutedEventArgs e)
    {
        // The connect endpoint is trimmed here, whereas the pairing handler passes its text
        // unchanged.
        var target = WatchConnectEndpointTextBox.Text.Trim();
        WatchAdbLogText.Text = $"Verbinde mit {target} und installiere Watch-App...";

        var connectResult = await _watchAdbService.ConnectWirelessWatchAsync(target);
        // Installation is attempted only after the connect step succeeds.
        if (!connectResult.Success)
        {
            WatchAdbLogText.Text = "Verbindung fehlgeschlagen: " + connectResult.Error + " " + connectResult.Output;
            return;
        }

        // Either APK path is null when the APK server finds no file of that kind, and both are
        // passed on as they are.
        var watchApk = _apkServer.DiscoverApk("watch")?.FilePath;
        var watchFaceApk = _apkServer.DiscoverApk("watchface")?.FilePath;
        var installResult = await _watchAdbService.InstallWatchApksAsync(target, watchApk, watchFaceApk);
        WatchAdbLogText.Text = installResult.Success
            ? installResult.Output
            : "Installationsfehler: " + installResult.Error + " " + installResult.Output;
    }
}
