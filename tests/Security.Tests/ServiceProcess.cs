// Starts the built service (ZalvaRia.dll) as a user does, with its own home folder and a free
// loopback port written to that home's MiriVo/port-config.json, and stops it on dispose.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Security.Tests;

public sealed class ServiceProcess : IDisposable
{
    public HttpClient Client { get; }
    public string Home { get; }
    public int Port { get; }
    private readonly Process _process;
    private readonly System.Text.StringBuilder _output = new();

    public ServiceProcess() : this(new Dictionary<string, string>()) { }

    public ServiceProcess(IDictionary<string, string> env, bool waitForStart = true, Action<string>? beforeStart = null)
    {
        // Each instance gets its own temporary home, so config files and user-store certificates
        // do not carry over between services.
        Home = Directory.CreateTempSubdirectory("mirivo-home-").FullName;
        Directory.CreateDirectory(Path.Combine(Home, "MiriVo"));
        // The callback runs before the port file is written and before the process starts, so
        // anything it places in the home is there when the service starts up.
        beforeStart?.Invoke(Home);
        // Binding port 0 makes the OS pick a free loopback port. The listener is stopped at once
        // so the service can bind that port.
        Port = FreePort();
        File.WriteAllText(Path.Combine(Home, "MiriVo", "port-config.json"), "{\"port\":" + Port + "}");
        var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "ZalvaRia.dll"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        // HOME points at the temporary home, so the service's MiriVo config and .NET user store
        // resolve there. Caller entries are applied afterwards and replace any key they share with
        // it.
        psi.Environment["HOME"] = Home;
        foreach (var (k, v) in env) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        // Output arrives on other threads, so appends lock the buffer. The end-of-stream event
        // carries null Data, which adds an empty line.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(100) };
        if (waitForStart || beforeStart != null) WaitUntilListening();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public int WaitForExit()
    {
        // If the process does not exit within 60 seconds, this throws with all captured output.
        // The second, unbounded WaitForExit lets the redirected-output handlers finish before
        // ExitCode is read.
        if (!_process.WaitForExit(60_000)) throw new TimeoutException("service did not exit:\n" + Output);
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>
    /// Tries a TCP connect every 250 ms for up to 60 seconds. It fails at once with the output if
    /// the process has already exited.
    /// </summary>
    private void WaitUntilListening()
    {
        var until = DateTime.UtcNow.AddSeconds(60);
        while (DateTime.UtcNow < until)
        {
            if (_process.HasExited) throw new InvalidOperationException("service exited:\n" + Output);
            try
            {
                using var tcp = new TcpClient();
                tcp.Connect(IPAddress.Loopback, Port);
                return;
            }
            catch (SocketException) { Thread.Sleep(250); }
        }
        throw new TimeoutException("service did not listen:\n" + Output);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Client.Dispose();
        // Kill(true) ends the whole process tree, not just the dotnet host.
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}
