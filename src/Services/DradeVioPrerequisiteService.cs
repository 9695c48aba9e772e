/*
 * Resolves where the clinical service is installed, reads its endpoint manifest and service token
 * from a discovery folder, and maps the result of a pinned HTTPS probe to a DradeVioStatus
 * carrying German user-facing text. CheckStatusAsync is the core. It resolves the install
 * directory, reads the manifest, checks the URL, loads the token and queries the service, and each
 * failing step returns its own state. EnsureClinicalServiceStartedAsync calls it first and
 * launches a Python process only when the service is installed but not ready. It then polls
 * CheckStatusAsync for up to 25 seconds. CreateVerifiedClient accepts only a Ready status and
 * re-reads the token from the path that status recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PribeTro.Windows.Models;
using Microsoft.Win32;

namespace PribeTro.Windows.Services;

/// <summary>
/// Locates, checks and starts the local Secure Local KI (technical: Agent-OS / DradeVio) clinical service.
/// The service is only reached over pinned HTTPS on the loopback interface.
/// </summary>
public sealed class DradeVioPrerequisiteService
{
    /// <summary>
    /// Same key name that TryReadUninstallRegistryLocation appends to both uninstall registry
    /// paths.
    /// </summary>
    public const string DradeVioInnoAppId = "{5F6B3D32-5F8E-4695-A4BA-68795FC41C1F}_is1";

    /// <summary>
    /// Used when the manifest has no base URL, and reported as the expected address when the
    /// service is found but stopped.
    /// </summary>
    private const string DefaultClinicalUrl = "https://127.0.0.1:8443/v1/clinical";

    /// <summary>
    /// Primary discovery folder, which ActiveDiscoveryDir checks first; it is also the folder
    /// handed to a launched service through DRADEVIO_CLINICAL_SERVICE_DIR.
    /// </summary>
    private readonly string _discoveryDir;
    /// <summary>
    /// Second folder, searched only when the primary one has no manifest; null when an override is
    /// given.
    /// </summary>
    private readonly string? _fallbackDiscoveryDir;

    public DradeVioPrerequisiteService(string? discoveryDirOverride = null)
    {
        // An override pins discovery to one folder and disables the fallback entirely.
        if (!string.IsNullOrWhiteSpace(discoveryDirOverride))
        {
            _discoveryDir = discoveryDirOverride;
            _fallbackDiscoveryDir = null;
            return;
        }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _discoveryDir = Path.Combine(local, "PribeTro", "SecureLocalKI");
        _fallbackDiscoveryDir = Path.Combine(local, "DradeVio");
    }

    private string ActiveDiscoveryDir
    {
        get
        {
            // Re-evaluated on every access, so the manifest and credentials paths follow whichever
            // folder currently holds a manifest. For example, if only the DradeVio folder has one,
            // both paths point there.
            if (File.Exists(Path.Combine(_discoveryDir, "clinical_service_endpoint.json")))
                return _discoveryDir;
            if (!string.IsNullOrWhiteSpace(_fallbackDiscoveryDir)
                && File.Exists(Path.Combine(_fallbackDiscoveryDir!, "clinical_service_endpoint.json")))
                return _fallbackDiscoveryDir!;
            // When neither folder has a manifest, the primary folder is reported, so the default
            // paths always name a concrete location.
            return _discoveryDir;
        }
    }

    public string EndpointManifestPath => Path.Combine(ActiveDiscoveryDir, "clinical_service_endpoint.json");
    public string DefaultCredentialsPath => Path.Combine(ActiveDiscoveryDir, "clinical_service_credentials.json");

    public async Task<DradeVioStatus> CheckStatusAsync(string? configuredInstallDir = null, CancellationToken ct = default)
    {
        var installDir = ResolveInstallDirectory(configuredInstallDir);
        var manifest = TryReadEndpointManifest();
        // A missing or unparsable manifest is read as "not running". The install directory alone
        // then decides between NotInstalled and InstalledServiceStopped.
        if (manifest == null)
        {
            if (string.IsNullOrWhiteSpace(installDir))
            {
                return new DradeVioStatus(
                    DradeVioPrerequisiteState.NotInstalled,
                    "Secure Local KI ist nicht installiert",
                    "Für die lokale Berichtsstrukturierung ist eine Secure Local KI Installation auf diesem PC erforderlich.",
                    "", "", "", "", "", 0, false, "");
            }

            return new DradeVioStatus(
                DradeVioPrerequisiteState.InstalledServiceStopped,
                "Secure Local KI gefunden – lokaler Dienst gestoppt",
                $"Secure Local KI wurde unter '{installDir}' gefunden, der lokale HTTPS-Dienst (127.0.0.1:8443) läuft jedoch noch nicht.",
                installDir, DefaultClinicalUrl, "", "", "", 0, false, "");
        }

        // Each manifest value falls back to a default when blank. The pin is normalized before its
        // length is checked below.
        var baseUrl = string.IsNullOrWhiteSpace(manifest.BaseUrl) ? DefaultClinicalUrl : manifest.BaseUrl.Trim();
        var certPin = DradeVioClinicalHttpsClient.NormalizeSha256Pin(manifest.CertPinSha256);
        var credPath = string.IsNullOrWhiteSpace(manifest.CredentialsFile) ? DefaultCredentialsPath : manifest.CredentialsFile.Trim();

        try
        {
            // Any exception from the URL check blocks the connection, and its message is shown to
            // the user unchanged.
            DradeVioClinicalHttpsClient.ValidateStrictLoopbackHttpsUrl(baseUrl);
        }
        catch (Exception ex)
        {
            return new DradeVioStatus(
                DradeVioPrerequisiteState.ServiceUnhealthyOrPinMismatch,
                "Unsichere Secure Local KI Konfiguration blockiert",
                ex.Message,
                installDir,
                baseUrl,
                certPin,
                credPath,
                "",
                0,
                false,
                "");
        }

        var token = TryReadServiceToken(credPath);
        // A SHA-256 pin written as hex has 64 characters (32 bytes times 2), so any other length
        // counts as missing. This state is not an error state, so
        // EnsureClinicalServiceStartedAsync will still try a launch.
        if (string.IsNullOrWhiteSpace(token) || certPin.Length != 64)
        {
            return new DradeVioStatus(
                string.IsNullOrWhiteSpace(installDir) ? DradeVioPrerequisiteState.NotInstalled : DradeVioPrerequisiteState.InstalledServiceStopped,
                "Secure Local KI Zugangsdaten unvollständig",
                "TLS-Pin oder lokales Service-Token fehlen. Bitte starten Sie Secure Local KI neu.",
                installDir,
                baseUrl,
                certPin,
                credPath,
                "",
                0,
                false,
                "");
        }

        try
        {
            // The 4-second timeout keeps a status check short. It also bounds each poll inside
            // EnsureClinicalServiceStartedAsync.
            using var client = new DradeVioClinicalHttpsClient(
                baseUrl,
                token,
                certPin,
                credPath,
                timeout: TimeSpan.FromSeconds(4));

            var info = await client.GetServiceInfoAsync(ct);
            // Picks the mode text shown in the detail line from the service's own hybrid-LLM flag.
            var mode = info.HybridLlmAvailable
                ? $"Lokal beschleunigt ({info.HybridLlmModel})"
                : "100 % offline · deterministisch";

            return new DradeVioStatus(
                DradeVioPrerequisiteState.Ready,
                $"Secure Local KI bereit ({info.TemplateCount} Dokumentationsvorlagen)",
                $"Lokale Berichts-Engine aktiv · {mode} · TLS-verschlüsselt ({baseUrl})",
                installDir,
                baseUrl,
                certPin,
                credPath,
                info.ProtocolVersion,
                info.TemplateCount,
                info.HybridLlmAvailable,
                info.HybridLlmModel,
                info.OfflineOnly,
                info.ZeroKnowledgeInCode);
        }
        catch (HttpRequestException)
        {
            return new DradeVioStatus(
                string.IsNullOrWhiteSpace(installDir) ? DradeVioPrerequisiteState.NotInstalled : DradeVioPrerequisiteState.InstalledServiceStopped,
                "Secure Local KI Dienst nicht aktiv",
                $"Der lokale Secure Local KI Dienst ({baseUrl}) antwortet derzeit nicht.",
                installDir, baseUrl, certPin, credPath);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            return new DradeVioStatus(
                string.IsNullOrWhiteSpace(installDir) ? DradeVioPrerequisiteState.NotInstalled : DradeVioPrerequisiteState.InstalledServiceStopped,
                "Secure Local KI Dienst antwortet nicht (Timeout)",
                $"Zeitüberschreitung beim Verbinden mit {baseUrl}.",
                installDir, baseUrl, certPin, credPath);
        }
        catch (Exception ex)
        {
            return new DradeVioStatus(
                DradeVioPrerequisiteState.ServiceUnhealthyOrPinMismatch,
                "Secure Local KI TLS-Prüfung fehlgeschlagen",
                $"Verifikation fehlgeschlagen ({ex.GetType().Name}). Bitte starten Sie Secure Local KI neu.",
                installDir, baseUrl, certPin, credPath);
        }
    }

    public DradeVioClinicalHttpsClient CreateVerifiedClient(DradeVioStatus status)
    {
        // Only a Ready status is trusted; its URL, pin and credentials path were the ones verified
        // by CheckStatusAsync.
        if (!status.IsReady)
            throw new InvalidOperationException($"Secure Local KI ist nicht bereit: {status.Summary}");

        // The status does not carry the token, so it is read again from disk. A file rotated or
        // deleted since the check makes this throw.
        var token = TryReadServiceToken(status.CredentialsFilePath);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Secure Local KI Service-Token konnte nicht geladen werden.");

        return new DradeVioClinicalHttpsClient(
            status.EndpointBaseUrl,
            token,
            status.CertPinSha256,
            status.CredentialsFilePath);
    }

    public async Task<DradeVioStatus> EnsureClinicalServiceStartedAsync(
        string? configuredInstallDir = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        var status = await CheckStatusAsync(configuredInstallDir, ct);
        // Nothing is launched when the service is already ready or no installation was found.
        if (status.IsReady || status.State == DradeVioPrerequisiteState.NotInstalled)
            return status;

        var installDir = status.InstallDirectory;
        // A status can have an empty install directory without being NotInstalled. An example is a
        // manifest whose URL failed the check. There is then nothing to launch from.
        if (string.IsNullOrWhiteSpace(installDir))
            return status;

        var cli = ResolveAgentOsCliPath(installDir);
        var python = ResolvePythonExecutable(installDir);
        if (string.IsNullOrWhiteSpace(cli) || string.IsNullOrWhiteSpace(python))
        {
            // The record's with-expression keeps the URL, pin and paths and only replaces the
            // state and texts.
            return status with
            {
                State = DradeVioPrerequisiteState.ServiceUnhealthyOrPinMismatch,
                Summary = "Secure Local KI Startpfad nicht gefunden",
                Detail = $"In '{installDir}' fehlt die lokale Laufzeitumgebung."
            };
        }

        progress?.Report("Starte lokalen Secure Local KI Dienst (127.0.0.1:8443)...");

        // The runtime is recognised by its entry file name. Its working directory is one level
        // above the entry file, while a source checkout uses two levels. For example,
        // X\runtime\slki_entry.pyc gives X, and X\AgentOS\cli\main.py also gives X.
        var usesFrozenRuntime = cli.EndsWith("slki_entry.pyc", StringComparison.OrdinalIgnoreCase);
        var workDir = usesFrozenRuntime
            ? Path.GetFullPath(Path.Combine(Path.GetDirectoryName(cli)!, ".."))
            : Path.GetFullPath(Path.Combine(Path.GetDirectoryName(cli)!, "..", ".."));

        // UseShellExecute must be false for ArgumentList and Environment to take effect. No output
        // is redirected, so no pipes need draining.
        var psi = new ProcessStartInfo
        {
            FileName = python,
            WorkingDirectory = workDir,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
        };

        if (usesFrozenRuntime)
        {
            // ArgumentList quotes each entry separately, so paths containing spaces reach the
            // interpreter intact.
            psi.ArgumentList.Add(cli);
            psi.ArgumentList.Add("--host");
            psi.ArgumentList.Add("127.0.0.1");
            psi.ArgumentList.Add("--port");
            psi.ArgumentList.Add("8443");
        }
        else
        {
            psi.ArgumentList.Add(cli);
            psi.ArgumentList.Add("serve");
            psi.ArgumentList.Add("--host");
            psi.ArgumentList.Add("127.0.0.1");
            psi.ArgumentList.Add("--port");
            psi.ArgumentList.Add("8443");
            psi.ArgumentList.Add("--clinical-https");
            // For a source checkout, the module search path covers workDir and its NOMA, AgentOS
            // and AgentOS\src subfolders.
            psi.Environment["PYTHONPATH"] = string.Join(
                Path.PathSeparator,
                workDir,
                Path.Combine(workDir, "NOMA"),
                Path.Combine(workDir, "AgentOS"),
                Path.Combine(workDir, "AgentOS", "src"));
        }

        psi.Environment["AGENTOS_CLINICAL_MODULE_ENABLED"] = "1";
        psi.Environment["PYTHONUNBUFFERED"] = "1";
        // The launched service receives the primary discovery folder only for the frozen runtime
        // or a SecureLocalKI install path. Otherwise this variable is inherited from the current
        // environment.
        if (usesFrozenRuntime || installDir.Contains("SecureLocalKI", StringComparison.OrdinalIgnoreCase))
            psi.Environment["DRADEVIO_CLINICAL_SERVICE_DIR"] = _discoveryDir;

        try
        {
            // Readiness is judged only by the polling below, not by the started process.
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex)
        {
            return status with
            {
                State = DradeVioPrerequisiteState.ServiceUnhealthyOrPinMismatch,
                Summary = "Secure Local KI Dienst konnte nicht gestartet werden",
                Detail = $"Startfehler ({ex.GetType().Name}). Bitte starten Sie Secure Local KI über das Startmenü."
            };
        }

        // Polling waits 750 ms before each check. With 4-second probe timeouts, the 25-second
        // window allows roughly 5 to 33 checks.
        var deadline = DateTimeOffset.UtcNow.AddSeconds(25);
        while (DateTimeOffset.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            // A cancelled token makes this delay throw, ending the wait early with an exception to
            // the caller.
            await Task.Delay(750, ct);
            var refreshed = await CheckStatusAsync(configuredInstallDir, ct);
            if (refreshed.IsReady)
            {
                progress?.Report(refreshed.Summary);
                return refreshed;
            }
        }

        // After the deadline, one last check returns whatever state the service is in now.
        return await CheckStatusAsync(configuredInstallDir, ct);
    }

    public string ResolveInstallDirectory(string? configuredInstallDir = null)
    {
        // Candidates are tried in the order added: explicit setting, DRADEVIO_HOME, registry, then
        // fixed per-user, app-relative and Program Files locations.
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(configuredInstallDir))
            candidates.Add(configuredInstallDir.Trim());

        var envHome = Environment.GetEnvironmentVariable("DRADEVIO_HOME");
        if (!string.IsNullOrWhiteSpace(envHome))
            candidates.Add(envHome.Trim());

        var reg = TryReadUninstallRegistryLocation();
        if (!string.IsNullOrWhiteSpace(reg))
            candidates.Add(reg!);

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        candidates.Add(Path.Combine(localApp, "Programs", "PribeTro", "SecureLocalKI"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "SecureLocalKI"));
        candidates.Add(Path.Combine(programFiles, "PribeTro", "SecureLocalKI"));
        candidates.Add(Path.Combine(programFiles, "DradeVio"));
        candidates.Add(Path.Combine(localApp, "Programs", "DradeVio"));
        candidates.Add(Path.Combine(localApp, "DradeVio"));
        candidates.Add(Path.Combine(profile, "Projekte", "KI", "DradeVio"));

        // Duplicates that differ only in case are dropped. A folder counts only if it exists and
        // contains a recognised entry file.
        foreach (var candidate in candidates.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(candidate))
                continue;
            if (!string.IsNullOrWhiteSpace(ResolveAgentOsCliPath(candidate)))
                return Path.GetFullPath(candidate);
        }

        // Returns an empty string, not null, when nothing matches; callers test with
        // IsNullOrWhiteSpace.
        return string.Empty;
    }

    private static string? ResolveAgentOsCliPath(string installDir)
    {
        var candidates = new[]
        {
            Path.Combine(installDir, "runtime", "slki_entry.pyc"),
            Path.Combine(installDir, "AgentOS", "cli", "main.py"),
            Path.Combine(installDir, "payload", "repos", "DradeVio", "AgentOS", "cli", "main.py"),
            Path.Combine(installDir, "repos", "DradeVio", "AgentOS", "cli", "main.py")
        };
        // The first existing file wins, so the frozen entry is preferred over any source main.py.
        return candidates.FirstOrDefault(File.Exists);
    }

    private static string? ResolvePythonExecutable(string installDir)
    {
        // Interpreters bundled in the install directory take priority over any found on PATH.
        foreach (var candidate in new[]
        {
            Path.Combine(installDir, ".venv", "Scripts", "python.exe"),
            Path.Combine(installDir, "venv", "Scripts", "python.exe"),
            Path.Combine(installDir, "python", "python.exe"),
            Path.Combine(installDir, "runtime", "python", "python.exe")
        })
        {
            if (File.Exists(candidate))
                return candidate;
        }

        // An unset PATH yields no folders, and each entry is trimmed before python.exe is
        // appended.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
                     .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var exe = Path.Combine(folder.Trim(), "python.exe");
            if (File.Exists(exe))
                return exe;
        }

        return null;
    }

    private static string? TryReadUninstallRegistryLocation()
    {
        var uninstallKeys = new[]
        {
            $@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{DradeVioInnoAppId}",
            $@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{DradeVioInnoAppId}"
        };
        // The per-user hive is searched before the machine hive, and the native view before the
        // 32-bit view. The location is accepted only if the directory still exists.
        foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            foreach (var uninstallKey in uninstallKeys)
            {
                try
                {
                    using var key = root.OpenSubKey(uninstallKey);
                    var loc = key?.GetValue("InstallLocation") as string;
                    if (!string.IsNullOrWhiteSpace(loc) && Directory.Exists(loc))
                        return loc.Trim();
                }
                catch
                {
                    // Registry optional
                }
            }
        }

        return null;
    }

    private DradeVioEndpointManifest? TryReadEndpointManifest()
    {
        if (!File.Exists(EndpointManifestPath))
            return null;
        try
        {
            var text = File.ReadAllText(EndpointManifestPath, Encoding.UTF8);
            // Property names match case-insensitively through JsonOptions.
            return JsonSerializer.Deserialize<DradeVioEndpointManifest>(text, JsonOptions);
        }
        catch
        {
            // A malformed or unreadable manifest is treated the same as a missing one.
            return null;
        }
    }

    private static string? TryReadServiceToken(string? credentialsPath)
    {
        if (string.IsNullOrWhiteSpace(credentialsPath) || !File.Exists(credentialsPath))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(credentialsPath, Encoding.UTF8));
            // A missing service_token property or a non-string value throws and is caught below,
            // giving null.
            var token = doc.RootElement.GetProperty("service_token").GetString()?.Trim();
            // Tokens shorter than 32 characters are rejected; for example, a 31-character token
            // returns null.
            return string.IsNullOrWhiteSpace(token) || token.Length < 32 ? null : token;
        }
        catch
        {
            return null;
        }
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
