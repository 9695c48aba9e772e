/*
 * Stores one DesktopUiSettings value as indented JSON in a fixed file in the settings directory.
 * The JSON goes through PortableStoragePaths.ProtectBytes before writing and UnprotectBytes after
 * reading. Save and Load share only the path fixed in the constructor.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using PribeTro.Windows.Models;

namespace PribeTro.Windows.Services;

public sealed class DesktopUiSettingsService
{
    private readonly string _settingsFilePath;

    public DesktopUiSettingsService(string? settingsDirOverride = null)
    {
        // A null, empty or whitespace override falls back to PortableStoragePaths.SettingsDir, so
        // only a non-blank directory redirects storage.
        var settingsDir = string.IsNullOrWhiteSpace(settingsDirOverride)
            ? PortableStoragePaths.SettingsDir
            : settingsDirOverride;
        _settingsFilePath = Path.Combine(settingsDir, "desktop-ui-settings.dat");
    }

    public DesktopUiSettings Load()
    {
        try
        {
            if (!File.Exists(_settingsFilePath))
            {
                // A missing file is not an error; Load returns the same defaults it uses for
                // unreadable content.
                return new DesktopUiSettings();
            }

            var protectedData = File.ReadAllBytes(_settingsFilePath);
            var raw = PortableStoragePaths.UnprotectBytes(protectedData);
            var settings = JsonSerializer.Deserialize<DesktopUiSettings>(raw);
            return settings ?? new DesktopUiSettings();
        }
        catch
        {
            // Any failure while reading, unprotecting or deserializing, such as a corrupt file,
            // yields the defaults instead of an exception.
            return new DesktopUiSettings();
        }
    }

    public void Save(DesktopUiSettings settings)
    {
        // The directory is created first so a save works before it exists. Unlike Load, Save lets
        // I/O or protection errors reach the caller.
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
        var raw = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        var protectedData = PortableStoragePaths.ProtectBytes(Encoding.UTF8.GetBytes(raw));
        File.WriteAllBytes(_settingsFilePath, protectedData);
    }
}
