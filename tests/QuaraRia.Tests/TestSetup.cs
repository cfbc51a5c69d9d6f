using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using SolneRen;
using XLayerRpc;

// The tests share the app's data root and process environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuaraRia.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points LocalApplicationData (XDG_DATA_HOME on Linux) at a temp folder before anything
    /// touches AppPaths, so the data root is .../AppData/Local/QuaraRia as on Windows.
    /// </summary>
    [ModuleInitializer]
    internal static void PointDataRootAtTemp()
    {
        var temp = Path.Combine(Path.GetTempPath(), "quararia-tests-" + Guid.NewGuid().ToString("N"));
        var home = Path.Combine(temp, "AppData", "Local");
        Directory.CreateDirectory(home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(temp, true); } catch { } };
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
    }
}

/// <summary>
/// A temp folder served as the main container by the stand-in RPC node, and a reader pointed at
/// it through QUARARIA_XLAYER_RPC.
/// </summary>
internal sealed class StandInContainer : IDisposable
{
    public StandInContainer()
    {
        Folder = Directory.CreateTempSubdirectory("quararia-container-").FullName;
        File.WriteAllText(Path.Combine(Folder, "index.html"), "<!doctype html><script src=\"app.js\"></script>");
        File.WriteAllText(Path.Combine(Folder, "app.js"), "console.log('" + Guid.NewGuid() + "');");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Server = XLayerRpcServer.Start(Folder, port);
        Environment.SetEnvironmentVariable("QUARARIA_XLAYER_RPC", Server.Url);
        Reader = new TapeChainReader();
    }

    public string Folder { get; }
    public XLayerRpcServer Server { get; }
    public TapeChainReader Reader { get; }

    public byte[] Bytes(string relative) => File.ReadAllBytes(Path.Combine(Folder, relative));

    public void Dispose()
    {
        Server.Dispose();
        Environment.SetEnvironmentVariable("QUARARIA_XLAYER_RPC", null);
        try { Directory.Delete(Folder, true); } catch { }
    }
}
