using System.Text;
using PribeTro.Windows.Models;
using PribeTro.Windows.Services;

namespace PribeTro.Windows.Tests;

public class SettingsAndStorageTests
{
    [Fact]
    public void SettingsRoundTripThroughTheVaultFile_AndAnUnreadableFileGivesDefaults()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var service = new DesktopUiSettingsService(dir);
        var saved = new DesktopUiSettings(TherapistName: "Dr. Müller", DefaultTherapyModality: "TP", UseDarkTheme: true);

        service.Save(saved);

        var file = Path.Combine(dir, "desktop-ui-settings.dat");
        Assert.DoesNotContain("Müller", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal(saved, new DesktopUiSettingsService(dir).Load());

        File.WriteAllBytes(file, [1, 2, 3]);
        Assert.Equal(new DesktopUiSettings(), service.Load());
    }
}
