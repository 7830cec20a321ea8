/*
 * Kills every other running process with a given name on Windows and does nothing on other
 * platforms. Each process is handled in its own try, so one failure does not stop the rest. Errors
 * are logged rather than thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace MiriVo.Pki
{
    public class ProcessUtils
    {
        public static void KillProcessByName(string processName)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return;
            }

            try
            {
                int myPid = Process.GetCurrentProcess().Id;

                // GetProcessesByName expects a name without extension, so "name.exe" becomes
                // "name"; the suffix check ignores case.
                if (processName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                {
                    processName = processName.Substring(0, processName.Length - 4);
                }

                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process p in processes)
                {
                    try
                    {
                        // The current process is never killed, even when its name matches.
                        if (p.Id == myPid)
                        {
                            LogFactory.Info($"Skipping self-termination for process: {processName} (PID: {p.Id})");
                            continue;
                        }

                        // The PID is captured before Kill so it can go into the success log.
                        int pid = p.Id;
                        p.Kill();
                        // Waits at most three seconds; a process still running after that is
                        // logged as killed anyway.
                        p.WaitForExit(3000);
                        LogFactory.Info($"Successfully killed old process: {processName} (PID: {pid})");
                    }
                    catch (Exception pEx)
                    {
                        LogFactory.Error("Could not kill " + processName + ": " + pEx.Message);
                    }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                LogFactory.Error("Exception in KillProcessByName: " + ex.Message);
            }
        }
    }
}
