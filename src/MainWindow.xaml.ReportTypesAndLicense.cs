/*
 * Drives the main window's settings, license and file-viewer panels: report types are loaded from
 * and saved to a store, and every change is followed by a reload that rebinds both the settings
 * list and the template picker. License actions all end in RefreshLicenseUi, which recolors the
 * status text and gates the processing buttons. A checkout keeps its session in
 * _pendingPaddleCheckout, which is shared by a background poll and a manual check button; clearing
 * or replacing that field is what stops the poll. The helpers for combo boxes and QR images are
 * static and use no window state.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Win32;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace PribeTro.Windows;

public partial class MainWindow : Window
{
    private void RefreshReportTypesUi()
    {
        // Rebuilds from the store rather than the in-memory list, so unsaved checkbox edits are
        // discarded whenever this runs.
        _reportTypes = _reportTypeStore.Load().ToList();
        ReportTypesConfigListBox.ItemsSource = null;
        ReportTypesConfigListBox.ItemsSource = _reportTypes;
        var enabledTemplates = _reportTypes.Where(t => t.IsEnabled).Select(t => new DradeVioTemplateDescriptor
        {
            TemplateId = t.TemplateId, Title = t.Title, Group = t.Group, Description = t.Description
        }).ToList();
        NomaTemplateComboBox.ItemsSource = enabledTemplates;
        // If nothing is selected after rebinding, the first enabled template is picked; with no
        // enabled types the picker is left empty and unselected.
        if (enabledTemplates.Count > 0 && NomaTemplateComboBox.SelectedIndex < 0)
        {
            NomaTemplateComboBox.SelectedIndex = 0;
        }
    }

    private void SaveReportTypesButton_Click(object sender, RoutedEventArgs e)
    {
        // Rejects a save that would leave every report type disabled; nothing is written in that
        // case.
        if (!_reportTypes.Any(t => t.IsEnabled))
        {
            MessageBox.Show("Mindestens ein Berichtstyp muss aktiviert bleiben.", "Berichtstypen");
            return;
        }
        _reportTypeStore.Save(_reportTypes);
        RefreshReportTypesUi();
        var activeCount = _reportTypes.Count(t => t.IsEnabled);
        // Only enabled types count as defaults, so with 5 types, 3 enabled and a disabled one
        // marked default, the footer reads "3 aktiv, 0 als Standard" unless an enabled one is also
        // marked.
        var defaultCount = _reportTypes.Count(t => t.IsEnabled && t.IsDefaultForSync);
        SetFooter($"Berichtstypen gespeichert: {activeCount} aktiv, {defaultCount} als Standard.");
    }

    private void EnableAllReportTypesButton_Click(object sender, RoutedEventArgs e)
    {
        // Saves straight away with no guard, since every type ends up enabled; an empty list saves
        // and refreshes unchanged.
        foreach (var t in _reportTypes) t.IsEnabled = true;
        _reportTypeStore.Save(_reportTypes);
        RefreshReportTypesUi();
        SetFooter("Alle Dokumentations-Berichtstypen wurden aktiviert.");
    }

    private void RefreshLicenseUi()
    {
        var state = _licenseService.GetCurrentState();
        LicenseStatusTitleText.Text = state.Title;
        LicenseStatusDetailText.Text = state.Message;
        // Any tier other than the three listed, including an expired or unknown one, shows the
        // subscription-required text.
        SidebarLicenseText.Text = state.Tier switch
        {
            DesktopLicenseTier.Pro => $"Pro aktiv ({state.RemainingDays} T.)",
            DesktopLicenseTier.Basis => $"Basis aktiv ({state.RemainingDays} T.)",
            DesktopLicenseTier.Trial => $"Testphase ({state.RemainingDays} T. frei)",
            _ => "Abo erforderlich"
        };
        SidebarLicenseText.Foreground = state.IsActive ? ResBrush("SuccessColor") : ResBrush("DangerColor");
        LicenseStatusBanner.Background = state.IsActive ? ResBrush("SuccessSoft") : ResBrush("BgSubtle");
        LicenseStatusTitleText.Foreground = state.IsActive ? ResBrush("SuccessColor") : ResBrush("DangerColor");

        // The processing buttons are touched only once a status exists; both require the service
        // to be ready and the license to be entitled.
        if (_dradeVioStatus is not null)
        {
            ProcessJobsButton.IsEnabled = _dradeVioStatus.IsReady && state.IsActive;
            ApproveAndExportButton.IsEnabled = _dradeVioStatus.IsReady && state.IsActive;
        }
    }

    private async void SubscribePaddleButton_Click(object sender, RoutedEventArgs e)
    {
        var email = LicenseCustomerEmailTextBox.Text.Trim();
        var name = LicenseCustomerNameTextBox.Text.Trim();
        // Only a non-blank value containing '@' passes; anything else stops before a checkout is
        // requested.
        if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        {
            MessageBox.Show("Bitte geben Sie eine gültige E-Mail-Adresse für Rechnung & Lizenzschlüssel ein.", "PribeTro Pro Abo");
            return;
        }

        try
        {
            // Disabled while the checkout request is awaited and re-enabled in finally, whether it
            // succeeded or threw.
            SubscribePaddleButton.IsEnabled = false;
            LicenseActionMessageText.Text = "Öffne sicheren Paddle-Checkout (39,00 € / Monat)...";
            var session = await _licenseService.StartPaddleCheckoutAsync(email, name, _settings.LicenseServerBaseUrl);
            // Stored before the browser opens and before polling starts, because the poll loop
            // compares against this field on each pass.
            _pendingPaddleCheckout = session;
            CheckPaddleOrderButton.Visibility = Visibility.Visible;

            // Open the Paddle-hosted checkout page in the user's web browser
            Process.Start(new ProcessStartInfo(session.CheckoutUrl) { UseShellExecute = true });
            LicenseActionMessageText.Text = $"Sichere Zahlungsseite im Browser geöffnet (Bestellung {session.OrderRef}). " +
                                            "Nach Abschluss wird PribeTro Pro automatisch freigeschaltet.";
            SetFooter("Zahlungsseite (Paddle, 39,00 €/Monat) im Browser geöffnet.");

            // Start background polling loop
            _ = PollPendingPaddleCheckoutAsync(session);
        }
        catch (Exception ex)
        {
            LicenseActionMessageText.Text = $"Der Checkout konnte nicht gestartet werden: {ex.Message}";
            MessageBox.Show(ex.Message, "Paddle-Checkout", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            SubscribePaddleButton.IsEnabled = true;
        }
    }

    private async Task PollPendingPaddleCheckoutAsync(PaddleCheckoutSessionResult session)
    {
        // Check status up to 60 times, 5 seconds apart
        for (var attempt = 0; attempt < 60; attempt++)
        {
            // Waits before each query, so the first check happens 5 seconds after checkout opens
            // and the last after about 5 minutes (60 × 5 s).
            await Task.Delay(5000);
            // Ends the loop once the pending session was cleared, for example by a manual check
            // that activated it, or replaced by a newer checkout.
            if (_pendingPaddleCheckout?.OrderRef != session.OrderRef)
            {
                break;
            }

            try
            {
                // Any failure here is swallowed and the next attempt proceeds; after the 60th
                // attempt the loop ends silently and the manual check button stays visible.
                var status = await _licenseService.PollPaddleOrderStatusAsync(session.OrderRef, session.StatusToken, _settings.LicenseServerBaseUrl);
                if (string.Equals(status.Status, "active", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(status.LicenseToken))
                {
                    // The email is read from the text box at activation time, not the value used
                    // when the checkout began.
                    _licenseService.ActivateSignedToken(status.LicenseToken, status.SubscriptionId, status.ManagementUrl, LicenseCustomerEmailTextBox.Text.Trim());
                    _pendingPaddleCheckout = null;
                    CheckPaddleOrderButton.Visibility = Visibility.Collapsed;
                    RefreshLicenseUi();
                    LicenseActionMessageText.Text = "✓ Zahlung bestätigt – Ihr PribeTro Pro Abo ist jetzt aktiv!";
                    SetFooter("PribeTro Pro Abo erfolgreich aktiviert.");
                    break;
                }
            }
            catch
            {
                // Ignoriere Fehler beim Polling und versuche es weiter
            }
        }
    }

    private async void CheckPaddleOrderButton_Click(object sender, RoutedEventArgs e)
    {
        var session = _pendingPaddleCheckout;
        // Nothing happens when no checkout is pending.
        if (session is null) return;

        try
        {
            var status = await _licenseService.PollPaddleOrderStatusAsync(session.OrderRef, session.StatusToken, _settings.LicenseServerBaseUrl);
            if (string.Equals(status.Status, "active", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(status.LicenseToken))
            {
                // Setting the pending field to null also makes a running poll loop stop on its
                // next pass.
                _licenseService.ActivateSignedToken(status.LicenseToken, status.SubscriptionId, status.ManagementUrl, LicenseCustomerEmailTextBox.Text.Trim());
                _pendingPaddleCheckout = null;
                CheckPaddleOrderButton.Visibility = Visibility.Collapsed;
                RefreshLicenseUi();
                LicenseActionMessageText.Text = "✓ Zahlung bestätigt – Ihr PribeTro Pro Abo ist jetzt aktiv!";
            }
            else
            {
                // Any status other than "active" with a token, including "active" without one, is
                // reported as still in progress.
                LicenseActionMessageText.Text = $"Bestellung {session.OrderRef}: noch in Bearbeitung ({status.Status}). Bitte schließen Sie die Zahlung im Browser ab.";
            }
        }
        catch (Exception ex)
        {
            LicenseActionMessageText.Text = "Statusprüfung fehlgeschlagen: " + ex.Message;
        }
    }

    private void ActivateLicenseTokenButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A manually entered key carries no subscription id, management address or email, so
            // empty strings are passed for all three.
            _licenseService.ActivateSignedToken(LicenseTokenInputTextBox.Text, "", "", "");
            // Reached only when activation did not throw, so a rejected key stays in the box for
            // correction.
            LicenseTokenInputTextBox.Text = string.Empty;
            RefreshLicenseUi();
            LicenseActionMessageText.Text = "✓ Lizenzschlüssel erfolgreich geprüft und verschlüsselt gespeichert.";
            SetFooter("PribeTro Lizenz aktiviert.");
        }
        catch (Exception ex)
        {
            LicenseActionMessageText.Text = ex.Message;
            MessageBox.Show(ex.Message, "Lizenz ungültig", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void ClearLicenseTokenButton_Click(object sender, RoutedEventArgs e)
    {
        _licenseService.ClearSignedToken();
        RefreshLicenseUi();
        LicenseActionMessageText.Text = "Gespeicherter Lizenzschlüssel wurde entfernt.";
        SetFooter("Lizenzschlüssel entfernt.");
    }

    private void BrowseSecureFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "PribeTro Secure Files (*.psxsecure;*.json)|*.psxsecure;*.json|Alle Dateien (*.*)|*.*"
        };
        // ShowDialog returns null or false on cancel; only a confirmed choice overwrites the path.
        if (dialog.ShowDialog() == true)
        {
            SecureFilePathTextBox.Text = dialog.FileName;
        }
    }

    private void DecryptSecureFileButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The passphrase comes from the password box; on any failure the previous output text
            // is left as it was and only a message box appears.
            var doc = _reportDecryptor.DecryptFromFile(SecureFilePathTextBox.Text, SecureFilePassphraseBox.Password);
            DecryptedFileOutputTextBox.Text = $"Titel: {doc.Title}\nKlient: {doc.ClientName}\nTyp: {doc.ReportType}\n\n{doc.Body}";
            SetFooter($"Datei '{doc.SourceLabel}' sicher im Arbeitsspeicher geöffnet.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Datei konnte nicht geöffnet werden", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static void SelectComboByTag(ComboBox combo, string value)
    {
        for (var i = 0; i < combo.Items.Count; i++)
        {
            // Items that are not ComboBoxItem are skipped; a match on either Tag or Content,
            // ignoring case, selects it, so "pro" selects an item tagged "Pro".
            if (combo.Items[i] is ComboBoxItem item)
            {
                var tag = item.Tag?.ToString();
                var content = item.Content?.ToString();
                if (string.Equals(tag, value, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(content, value, StringComparison.OrdinalIgnoreCase))
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
        }
        // When nothing matches, the first item is selected; an empty combo is left unchanged.
        if (combo.Items.Count > 0)
        {
            combo.SelectedIndex = 0;
        }
    }

    private static string ReadComboTag(ComboBox combo, string fallback)
    {
        // Tag is preferred over Content, and a blank Tag or Content counts as missing; the
        // fallback is returned when neither is usable or the selection is not a ComboBoxItem.
        if (combo.SelectedItem is ComboBoxItem item)
        {
            var tag = item.Tag?.ToString();
            if (!string.IsNullOrWhiteSpace(tag)) return tag;
            var content = item.Content?.ToString();
            if (!string.IsNullOrWhiteSpace(content)) return content;
        }
        return fallback;
    }

    private static BitmapImage RenderQrBitmap(string payload)
    {
        using var generator = new QRCodeGenerator();
        // Error-correction level Q lets roughly a quarter of the code be damaged and still read.
        using var data = generator.CreateQrCode(payload, QRCoder.QRCodeGenerator.ECCLevel.Q);
        // Each module is drawn 10 pixels wide, so a 21-module code is 210 pixels across before any
        // quiet zone.
        var png = new PngByteQRCode(data).GetGraphic(10);
        using var ms = new MemoryStream(png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the image during EndInit, which lets the stream be disposed when the
        // method returns.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = ms;
        bitmap.EndInit();
        // Freezing makes the bitmap immutable so it can be used from threads other than the one
        // that created it.
        bitmap.Freeze();
        return bitmap;
    }

    private void SetFooter(string message) => FooterStatusText.Text = message;
}
