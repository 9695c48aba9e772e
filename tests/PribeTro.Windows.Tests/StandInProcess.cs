/*
 * Starts a stand-in that the test build copies into the test output (LicenseServer.dll,
 * SecureLocalKi.dll) as a child process on a free loopback port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace PribeTro.Windows.Tests;

internal static class StandInProcess
{
    public static Process Start(string dll, out int port, bool redirectOutput = false, params string[] args)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, dll), "--port", port.ToString(), .. args]) { RedirectStandardOutput = redirectOutput })!;
    }
}
