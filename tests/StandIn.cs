/*
 * xUnit collection fixture for the "db" collection. It runs one server process for all classes in
 * that collection and removes the process and its files in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

/// <summary>
/// Starts the SQL Server stand-in of stubs/SqlServer on a free port of 127.0.0.1 with a fresh
/// database, and stops it when the tests are done.
/// </summary>
public class StandIn : IDisposable
{
    public readonly string ConnectionString;
    readonly Process server;
    /// <summary>
    /// A GUID in the name gives each run its own database file.
    /// </summary>
    readonly string file = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N") + ".db");

    public StandIn()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs"))) dir = dir.Parent;
        var dll = Directory.GetFiles(Path.Combine(dir.FullName, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories).First();
        // Port 0 makes the OS pick a free port. The listener is stopped right away so the server
        // can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading the first output line waits for the server to report it is up before anything
        // connects.
        server.StandardOutput.ReadLine();
        ConnectionString = $"Data Source=127.0.0.1,{port};Initial Catalog=backend;User ID=sa;Password=x;Encrypt=false";
    }

    public void Dispose()
    {
        server.Kill();
        server.WaitForExit();
        // Deletes the database file and any file whose name starts with it.
        foreach (var f in Directory.GetFiles(Path.GetDirectoryName(file), Path.GetFileName(file) + "*")) File.Delete(f);
    }
}

[CollectionDefinition("db")]
public class DbCollection : ICollectionFixture<StandIn> { }
