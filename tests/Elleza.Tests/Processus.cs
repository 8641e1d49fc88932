/*
 * Starts built programs as real child processes for end-to-end tests. It picks a free loopback
 * port and launches a dll through dotnet with redirected streams and extra environment variables.
 * For the EspaceMcp program, it waits for the ready line before returning the address.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Elleza.Tests;

/// <summary>Les programmes construits à côté des essais (Elleza, le bouche-trou de l'espace), lancés pour de vrai.</summary>
internal static class Processus
{
    /// <summary>
    /// Port 0 lets the system pick a free port. The listener is stopped at once so the caller can
    /// bind it, though another process could grab it in between.
    /// </summary>
    public static int PortLibre()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return port;
    }

    public static Process Lancer(string dll, string arguments, params (string Nom, string? Valeur)[] environnement)
    {
        // The dll is resolved next to the test assembly and quoted so paths with spaces survive.
        // Stdin is written as UTF-8 without a byte order mark.
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, dll)}\" {arguments}")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
        };
        // Each pair overrides or adds a variable in the child's environment only.
        foreach (var (nom, valeur) in environnement) info.Environment[nom] = valeur;
        return Process.Start(info)!;
    }

    /// <summary>Le bouche-trou de l'espace, à l'écoute sur 127.0.0.1 ; rend son adresse.</summary>
    public static async Task<(Process Espace, Uri Adresse)> EspaceAsync(string jeton)
    {
        var port = PortLibre();
        var espace = Lancer("EspaceMcp.dll", $"{port} {jeton}");
        // Blocks until the first stdout line is "prêt", so the program is listening before its
        // address is used.
        Assert.Equal("prêt", await espace.StandardOutput.ReadLineAsync());
        return (espace, new Uri($"http://127.0.0.1:{port}/"));
    }
}
