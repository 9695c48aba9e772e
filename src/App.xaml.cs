/*
 * Wires three global exception hooks to an append-only crash log, then at startup sets up portable
 * storage from the arguments before claiming a named mutex so only one copy runs in the session.
 * UI-thread errors are logged, shown as a warning and marked handled, while AppDomain and task
 * errors are only logged.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using PribeTro.Windows.Services;

namespace PribeTro.Windows;

public partial class App : Application
{
    private static readonly object CrashLogLock = new();
    private Mutex? _singleInstanceMutex;

    public App()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            LogException("DispatcherUnhandledException", args.Exception);
            MessageBox.Show(
                "Ein unerwarteter Fehler ist aufgetreten (" + args.Exception.GetType().Name + "). Details wurden im lokalen Protokoll gespeichert.",
                "PribeTro Portable",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Marking it handled keeps the app running instead of terminating.
            args.Handled = true;
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject may not be an Exception; such objects are skipped.
            if (args.ExceptionObject is Exception exception)
                LogException("AppDomainUnhandledException", exception);
        };

        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogException("TaskSchedulerUnobservedTaskException", args.Exception);
            // Marks the exception observed so it is not rethrown.
            args.SetObserved();
        };
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Must run first: LogException reads LogsDir from these paths.
        PortableStoragePaths.InitializeFromArgs(e.Args);
        // A second launch sees isFirstInstance false and shuts down before base.OnStartup, so the
        // StartupUri window never opens.
        _singleInstanceMutex = new Mutex(true, "Local\\PribeTro.Windows.Portable.SingleInstance", out var isFirstInstance);
        if (!isFirstInstance)
        {
            MessageBox.Show("PribeTro Portable läuft bereits auf diesem PC.", "PribeTro Portable", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // If the mutex was not acquired at startup, ReleaseMutex throws; the catch absorbs
            // that.
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
        }
        catch
        {
            // Ignore mutex cleanup issues during process shutdown.
        }

        base.OnExit(e);
    }

    public static void LogException(string source, Exception exception)
    {
        try
        {
            var logsDir = PortableStoragePaths.LogsDir;
            Directory.CreateDirectory(logsDir);
            var path = Path.Combine(logsDir, "windows-crash.log");
            var payload = new System.Text.StringBuilder()
                .AppendLine("====")
                .AppendLine(DateTimeOffset.Now.ToString("O"))
                .AppendLine(source)
                .AppendLine(exception.GetType().FullName)
                .AppendLine(exception.Message)
                .AppendLine(exception.StackTrace)
                .ToString();

            // Serializes appends from handlers on different threads into one file.
            lock (CrashLogLock)
            {
                File.AppendAllText(path, payload, System.Text.Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never crash the app.
        }
    }
}
