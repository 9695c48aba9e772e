/*
 * Code-behind for the main window. The constructor builds the services, marshals sync-server
 * connection changes onto the UI thread and starts a two-second timer that polls for jobs while a
 * device is connected. On load it fits the window to the screen, loads settings and applies the
 * theme, fills the UI, starts the pairing server, and then opens either the first-run wizard or
 * the reports view. Theme changes rewrite shared brush resources, so every style set in code is
 * then reapplied. Entering wizard steps 2 to 4 starts the app download server, rotates the pairing
 * QR or refreshes the watch. Closing stops the timer before disposing the servers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;
using QRCoder;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace PribeTro.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Windows DWM call, used only by ApplyNativeWindowTitleBarTheme to switch the native title bar
    /// between light and dark.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

    private readonly DesktopUiSettingsService _settingsService = new();
    private readonly DradeVioPrerequisiteService _dradeVioPrerequisite = new();
    private readonly DesktopGenerationInboxService _inboxService = new();
    private readonly DesktopSessionSummaryResultOutboxService _outboxService = new();
    private readonly DesktopGeneratedReportStore _reportStore = new();
    /// <summary>
    /// Assigned in the constructor, not inline, because it takes other instance fields as
    /// arguments, and C# field initializers cannot reference instance fields.
    /// </summary>
    private readonly DesktopReportGenerationService _reportGenerationService;
    private readonly DesktopLicenseService _licenseService = new();
    private readonly DesktopReportTypeStore _reportTypeStore = new();
    private readonly DesktopSyncServer _syncServer = new();
    private readonly LanApkDistributionServer _apkServer = new();
    private readonly WatchAdbSideloadService _watchAdbService = new();
    private readonly ReportDecryptor _reportDecryptor = new();
    private readonly CleanOfficeSuiteService _cleanOfficeSuite = new();

    /// <summary>
    /// Starting values that MainWindow_Loaded replaces with the stored settings; anything that
    /// reads _settings before then sees these.
    /// </summary>
    private DesktopUiSettings _settings = new(
        true,
        true,
        true,
        "",
        "VT",
        "ADULT",
        "",
        "de",
        "",
        "https://activation.example",
        false,
        "",
        "",
        "",
        "",
        "",
        "BALANCED",
        "");

    private IReadOnlyList<StoredDesktopGeneratedReport> _allReports = Array.Empty<StoredDesktopGeneratedReport>();
    private StoredDesktopGeneratedReport? _selectedReport;
    private string _selectedClientKey = ReportCatalogService.AllClientsKey;
    private StoredDesktopGenerationJob? _selectedPendingJob;
    private DradeVioStatus? _dradeVioStatus;
    private ReportStatusFilter _reportStatusFilter;
    private bool _suppressReportFilterEvents;
    private PaddleCheckoutSessionResult? _pendingPaddleCheckout;
    private List<DesktopReportTypePreference> _reportTypes = new();
    private DispatcherTimer? _liveSyncPollTimer;
    private string _activeNav = "home";
    private string _activeSettingsSubTab = "practice";
    /// <summary>
    /// Both flags are checked by the poll timer so a tick does nothing while other work or an
    /// earlier pull is still running.
    /// </summary>
    private bool _isBusy;
    private bool _isPollingJobs;
    private bool _isDarkTheme;
    private bool _showingPendingSegment = true;
    private string _activeDeviceQrMode = "";
    /// <summary>
    /// 0 = preview, 1 = edit, 2 = raw, 3 = provenance, as SetReportViewMode sets them.
    /// </summary>
    private int _reportViewMode;
    /// <summary>
    /// Always kept in 1..4 by SetWizardStep.
    /// </summary>
    private int _wizardStep = 1;

    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent, so the named controls already exist when the event
        // handlers below can first fire.
        _reportGenerationService = new DesktopReportGenerationService(_dradeVioPrerequisite, _reportStore, _outboxService, _settingsService, _licenseService, _reportTypeStore);
        _syncServer.ConnectedDeviceChanged += deviceName =>
        {
            // InvokeAsync runs the UI updates and the awaited calls on the window's dispatcher,
            // whatever thread raised the event.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                UpdatePhoneConnectionUi(deviceName);
                // An empty or blank name marks a disconnect, so only the connection display is
                // updated and no watch refresh or job pull happens.
                if (!string.IsNullOrWhiteSpace(deviceName))
                {
                    RenderPairingInfo(_syncServer.GetCurrentPairingInfo());
                    await RefreshWatchStatusAsync();
                    await PullAndOptionallyProcessJobsAsync(silentWhenEmpty: true);
                }
            });
        };
        _liveSyncPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // DispatcherTimer ticks on the UI thread and keeps firing while an earlier tick is still
        // awaiting, so the guard below is what stops overlapping pulls.
        _liveSyncPollTimer.Tick += async (_, _) =>
        {
            if (_syncServer.IsConnected && !_isBusy && !_isPollingJobs)
            {
                await PullAndOptionallyProcessJobsAsync(silentWhenEmpty: true);
            }
        };
        _liveSyncPollTimer.Start();

        Loaded += MainWindow_Loaded;
        Closing += MainWindow_Closing;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Shrinks the window to leave a 20-pixel margin, but never below MinWidth or MinHeight;
        // e.g. a 1366-wide work area and Width 1400 give 1346.
        var workArea = SystemParameters.WorkArea;
        if (Width > workArea.Width - 20)
        {
            Width = Math.Max(MinWidth, workArea.Width - 20);
        }

        if (Height > workArea.Height - 20)
        {
            Height = Math.Max(MinHeight, workArea.Height - 20);
        }

        // Centers in the work area. In the example, Left = workArea.Left + (1366 - 1346) / 2 =
        // workArea.Left + 10. Math.Max keeps the left and top edges inside the work area when the
        // minimum size is larger than the screen.
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);

        // Must come before ApplyTheme and PopulateSettingsUi, which read _settings. persist is
        // false because the value was just loaded and there is nothing new to save.
        _settings = _settingsService.Load();
        ApplyTheme(_settings.UseDarkTheme, persist: false);
        PopulateSettingsUi();
        PopulateLanInterfaces();
        RefreshLicenseUi();
        RefreshReportTypesUi();
        RefreshLocalLists();

        SelectSettingsSubTab("practice");
        SelectReportSegment(true);
        StorageLocationInfoText.Text =
            $"Modus: {(PortableStoragePaths.IsPortableMode ? "Portabel (lokal im Programmordner)" : "Standard-Tresor")}\n" +
            $"Verschlüsselter Daten-Tresor: {PortableStoragePaths.DataRoot}\n" +
            $"App-Paket-Ordner: {PortableStoragePaths.MobileApkStagingDir}";

        StartPairingServer();

        var pairedDevices = _syncServer.GetPairedDevices();
        // The wizard opens on its own only when nothing is paired yet and the startup flag is
        // still set; otherwise the window starts on reports.
        if (pairedDevices.Count == 0 && _settings.ShowOnboardingOnStartup)
        {
            SetWizardVisible(true);
            SetWizardStep(1);
            SelectNav("home");
        }
        else
        {
            SetWizardVisible(false);
            SelectNav("reports");
        }

        // Awaited last, so the window is already laid out and usable while this check runs.
        await CheckDradeVioAsync(allowAutoStart: _settings.AutoStartDradeVioClinicalService);
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The timer is stopped first so no later tick reaches the servers after they are disposed.
        _liveSyncPollTimer?.Stop();
        _apkServer.Dispose();
        _syncServer.Dispose();
    }

    #region Theme & Colors Management

    private void ThemeToggleButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyTheme(!_isDarkTheme, true);
    }

    private void SettingsDarkModeCheckBox_Click(object sender, RoutedEventArgs e)
    {
        ApplyTheme(SettingsDarkModeCheckBox.IsChecked == true, true);
    }

    /// <summary>
    /// Replaces every shared brush, then reapplies the styles that code-behind assigned directly.
    /// Those controls hold the old brush objects and would not follow the swap on their own.
    /// </summary>
    private void ApplyTheme(bool dark, bool persist)
    {
        _isDarkTheme = dark;

        if (dark)
        {
            SetBrush("BgApp", "#1C1C1E");
            SetBrush("BgSidebar", "#242426");
            SetBrush("BgCard", "#2C2C2E");
            SetBrush("BgSubtle", "#3A3A3C");
            SetBrush("BgInput", "#1F1F21");
            SetBrush("BorderSubtle", "#3E3E42");
            SetBrush("TextPrimary", "#F5F5F7");
            SetBrush("TextSecondary", "#AEAEB2");
            SetBrush("TextMuted", "#8E8E93");
            SetBrush("AccentPrimary", "#0A84FF");
            SetBrush("AccentSoft", "#1C3554");
            SetBrush("SuccessColor", "#30D158");
            SetBrush("SuccessSoft", "#193824");
            SetBrush("WarningColor", "#FF9F0A");
            SetBrush("DangerColor", "#FF7B72");
            SetBrush("SidebarActiveBg", "#1E3A5F");
            SetBrush("SidebarActiveFg", "#64B5FF");
            SetBrush("SidebarHoverBg", "#323236");
            ThemeToggleLabel.Text = "☀  Hellmodus";
        }
        else
        {
            SetBrush("BgApp", "#F5F5F7");
            SetBrush("BgSidebar", "#EAECEF");
            SetBrush("BgCard", "#FFFFFF");
            SetBrush("BgSubtle", "#F2F4F7");
            SetBrush("BgInput", "#FFFFFF");
            SetBrush("BorderSubtle", "#E2E5EA");
            SetBrush("TextPrimary", "#1D1D1F");
            SetBrush("TextSecondary", "#525866");
            SetBrush("TextMuted", "#868E96");
            SetBrush("AccentPrimary", "#0071E3");
            SetBrush("AccentSoft", "#E8F2FC");
            SetBrush("SuccessColor", "#16A34A");
            SetBrush("SuccessSoft", "#EAF7EE");
            SetBrush("WarningColor", "#D97706");
            SetBrush("DangerColor", "#B91C1C");
            SetBrush("SidebarActiveBg", "#DCEAFE");
            SetBrush("SidebarActiveFg", "#0060C0");
            SetBrush("SidebarHoverBg", "#DFE3E8");
            ThemeToggleLabel.Text = "☾  Dunkelmodus";
        }

        // Setting IsChecked from code raises Checked/Unchecked but not Click, so this sync does
        // not call ApplyTheme again.
        if (SettingsDarkModeCheckBox.IsChecked != dark)
        {
            SettingsDarkModeCheckBox.IsChecked = dark;
        }

        // Saves only on user-driven changes that actually differ from the stored value. This
        // avoids a write on startup or on a repeated toggle.
        if (persist && _settings.UseDarkTheme != dark)
        {
            _settings = _settings with { UseDarkTheme = dark };
            _settingsService.Save(_settings);
        }

        ApplyNativeWindowTitleBarTheme(dark);
        UpdateNavHighlight();
        UpdateSegmentButtonStyles();
        if (_selectedReport != null)
        {
            // Falls back to the stored report body when the editor text is null.
            UpdateCompletenessBanner(ReportBodyEditorTextBox.Text ?? _selectedReport.Report.Body);
        }
        UpdateSettingsSubTabStyles();
        
        RefreshMarkdownPreview();
        
        ApplySegmentState(SegReportPreviewButton, _reportViewMode == 0);
        ApplySegmentState(SegReportEditButton,    _reportViewMode == 1);
        ApplySegmentState(SegReportRawButton,     _reportViewMode == 2);

        if (_dradeVioStatus != null)
        {
            ApplyDradeVioStatusUi(_dradeVioStatus);
        }
        UpdatePhoneConnectionUi(_syncServer.ConnectedDeviceName);

        RefreshLicenseUi();
    }

    /// <summary>
    /// Puts a new brush object under the key. Lookups that resolve the key dynamically pick it up,
    /// while brushes copied out earlier keep the old color.
    /// </summary>
    private void SetBrush(string key, string hexColor)
    {
        var color = (Color)ColorConverter.ConvertFromString(hexColor);
        Resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// Returns Transparent when the key is missing or does not hold a Brush, so callers never get
    /// null.
    /// </summary>
    private Brush ResBrush(string key) => Resources[key] as Brush ?? Brushes.Transparent;

    private void NavHomeButton_Click(object sender, RoutedEventArgs e) => SelectNav("home");
    private void NavReportsButton_Click(object sender, RoutedEventArgs e) => SelectNav("reports");
    private void NavDevicesButton_Click(object sender, RoutedEventArgs e) => SelectNav("devices");
    private void NavSettingsButton_Click(object sender, RoutedEventArgs e) => SelectNav("settings");

    /// <summary>
    /// An unknown name collapses all four views and leaves every nav button unhighlighted.
    /// </summary>
    private void SelectNav(string nav)
    {
        _activeNav = nav;
        
        ViewHome.Visibility = nav == "home" ? Visibility.Visible : Visibility.Collapsed;
        ViewReports.Visibility = nav == "reports" ? Visibility.Visible : Visibility.Collapsed;
        ViewDevices.Visibility = nav == "devices" ? Visibility.Visible : Visibility.Collapsed;
        ViewSettings.Visibility = nav == "settings" ? Visibility.Visible : Visibility.Collapsed;
        
        UpdateNavHighlight();
    }

    private void UpdateNavHighlight()
    {
        SetNavButtonState(NavHomeButton, _activeNav == "home");
        SetNavButtonState(NavReportsButton, _activeNav == "reports");
        SetNavButtonState(NavDevicesButton, _activeNav == "devices");
        SetNavButtonState(NavSettingsButton, _activeNav == "settings");
    }

    private void SetNavButtonState(Button btn, bool active)
    {
        btn.Background = active ? ResBrush("SidebarActiveBg") : Brushes.Transparent;
        btn.Foreground = active ? ResBrush("SidebarActiveFg") : ResBrush("TextPrimary");
        btn.FontWeight = active ? FontWeights.SemiBold : FontWeights.Medium;
    }

    private void ApplyNativeWindowTitleBarTheme(bool dark)
    {
        // 20 is the DWM attribute for immersive dark mode; the value passed is 1 for dark and 0
        // for light.
        const int DwmwaUseImmersiveDarkMode = 20;
        try
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            // The handle is zero until the window's native source exists, so a call made before
            // then changes only the WPF brushes.
            if (hwnd == IntPtr.Zero)
            {
                return;
            }

            int useDarkMode = dark ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref useDarkMode, sizeof(int));
        }
        catch
        {
        }
    }

    #endregion

    #region Onboarding Wizard

    private void SetWizardVisible(bool visible)
    {
        GuidedWizardCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        DailyHomePanel.Visibility = visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OpenWizardButton_Click(object sender, RoutedEventArgs e)
    {
        SetWizardVisible(true);
        SetWizardStep(1);
        SelectNav("home");
    }

    /// <summary>
    /// Hides the wizard and clears the startup flag. The settings are saved only when the flag
    /// actually changes, so repeated skips write nothing.
    /// </summary>
    private void WizardSkipButton_Click(object sender, RoutedEventArgs e)
    {
        SetWizardVisible(false);
        if (_settings.ShowOnboardingOnStartup)
        {
            _settings = _settings with { ShowOnboardingOnStartup = false };
            _settingsService.Save(_settings);
        }
    }

    private void WizardNextFromStep1_Click(object sender, RoutedEventArgs e) => SetWizardStep(2);
    private void WizardBackToStep1_Click(object sender, RoutedEventArgs e) => SetWizardStep(1);
    private void WizardNextFromStep2_Click(object sender, RoutedEventArgs e) => SetWizardStep(3);
    private void WizardBackToStep2_Click(object sender, RoutedEventArgs e) => SetWizardStep(2);
    private void WizardNextFromStep3_Click(object sender, RoutedEventArgs e) => SetWizardStep(4);
    private void WizardBackToStep3_Click(object sender, RoutedEventArgs e) => SetWizardStep(3);

    /// <summary>
    /// Same flag handling as skipping, but it also switches to reports and shows a confirmation in
    /// the footer.
    /// </summary>
    private void WizardFinishButton_Click(object sender, RoutedEventArgs e)
    {
        SetWizardVisible(false);
        if (_settings.ShowOnboardingOnStartup)
        {
            _settings = _settings with { ShowOnboardingOnStartup = false };
            _settingsService.Save(_settings);
        }
        SelectNav("reports");
        SetFooter("Einrichtung abgeschlossen – PribeTro ist bereit für Ihre Berichte.");
    }

    private void SetWizardStep(int step)
    {
        // Out-of-range input is pinned, e.g. 5 becomes 4 and 0 becomes 1. The progress bar value
        // follows the same 1..4 number.
        _wizardStep = Math.Clamp(step, 1, 4);
        WizardStepCounterText.Text = $"Schritt {_wizardStep} von 4";
        WizardProgressBar.Value = _wizardStep;

        // The default arm covers step 4, the only value left after clamping.
        WizardTitleText.Text = _wizardStep switch
        {
            1 => "Willkommen bei PribeTro",
            2 => "PribeTro-App auf Ihr Handy laden",
            3 => "Smartphone sicher verbinden",
            _ => "Google Watch & Fertigstellung"
        };

        WizardStep1Panel.Visibility = _wizardStep == 1 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep2Panel.Visibility = _wizardStep == 2 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep3Panel.Visibility = _wizardStep == 3 ? Visibility.Visible : Visibility.Collapsed;
        WizardStep4Panel.Visibility = _wizardStep == 4 ? Visibility.Visible : Visibility.Collapsed;

        // These side effects run on every entry to a step. Going back to step 3 and forward again
        // rotates the pairing QR once more.
        if (_wizardStep == 2)
        {
            EnsureApkQrReadyForWizard();
        }
        else if (_wizardStep == 3)
        {
            var pairingInfo = _syncServer.RotatePairingQr(SelectedLanIp);
            RenderPairingInfo(pairingInfo);
        }
        else if (_wizardStep == 4)
        {
            if (_syncServer.IsConnected)
            {
                // Started without awaiting so step navigation stays synchronous, and only when a
                // device is already connected.
                _ = RefreshWatchStatusAsync();
            }
        }
    }

    private void EnsureApkQrReadyForWizard()
    {
        try
        {
            // Starts the LAN download server on the selected interface. If no phone APK is found,
            // it is stopped again below so nothing is served.
            var session = _apkServer.Start(SelectedLanIp, 15);
            if (session.PhoneApk != null)
            {
                WizardApkQrFrame.Visibility = Visibility.Visible;
                WizardApkQrImage.Source = RenderQrBitmap(session.DownloadUrl);
                ApkDownloadUrlTextBox.Text = session.DownloadUrl;
                // Converts bytes to megabytes for display, e.g. 31,457,280 bytes / 1,048,576 =
                // 30.0 MB. The UTC expiry is shown in local time.
                var sizeMb = session.PhoneApk.SizeBytes / (1024.0 * 1024.0);
                WizardApkStatusText.Text = $"Bereit über Ihr Praxis-WLAN ({sizeMb:F1} MB) · gültig bis {session.ExpiresAtUtc.ToLocalTime():HH:mm} Uhr";
            }
            else
            {
                _apkServer.Stop();
                WizardApkQrFrame.Visibility = Visibility.Collapsed;
                WizardApkStatusText.Text = "Es liegt aktuell keine Handy-App-Datei im Programmordner. Wenn die App bereits installiert ist, klicken Sie einfach auf Weiter.";
            }
        }
        catch
        {
            WizardApkQrFrame.Visibility = Visibility.Collapsed;
            WizardApkStatusText.Text = "Der lokale App-Download konnte nicht gestartet werden. Falls die App schon installiert ist, klicken Sie auf Weiter.";
        }
    }

    #endregion
}
