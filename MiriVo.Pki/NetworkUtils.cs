/*
 * Frees a TCP port by stopping the processes that hold it. On Windows a PowerShell pipeline stops
 * every owner except the current process, and elsewhere a bash call runs fuser and kills every
 * owner except the current process too. The command gets
 * up to three seconds, and exceptions are logged rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MiriVo.Pki
{
    public class NetworkUtils
    {
        public static void KillProcessOnPort(int port)
        {
            bool isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            int myPid = Process.GetCurrentProcess().Id;
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };

                if (isWindows)
                {
                    psi.FileName = "powershell.exe";
                    // Get-NetTCPConnection lists connections on that local port, Where-Object
                    // drops the current PID so the caller is not stopped, and Stop-Process
                    // force-stops each remaining owner. The doubled braces become literal braces
                    // in the interpolated string.
                    psi.Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command " +
                        $"\"Get-NetTCPConnection -LocalPort {port} -ErrorAction SilentlyContinue | " +
                        $"Where-Object {{ $_.OwningProcess -ne {myPid} }} | " +
                        $"ForEach-Object {{ Stop-Process -Id $_.OwningProcess -Force -ErrorAction SilentlyContinue }}\"";
                }
                else
                {
                    psi.FileName = "/bin/bash";
                    // fuser lists every process using the port, and each one but the current
                    // process is killed, as on Windows.
                    psi.ArgumentList.Add("-c");
                    psi.ArgumentList.Add($"for pid in $(sudo fuser {port}/tcp 2>/dev/null); do [ \"$pid\" != \"{myPid}\" ] && sudo kill -9 \"$pid\"; done");
                }

                using (Process process = Process.Start(psi))
                {
                    // The command is not stopped if it outlasts the timeout, and the log line is
                    // written whether or not it finished.
                    process.WaitForExit(3000);
                    LogFactory.Info($"Executed clear port {port} on {(isWindows ? "Windows" : "Linux")}.");
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error("Exception in KillProcessOnPort: " + ex.Message);
            }
        }
    }
}
