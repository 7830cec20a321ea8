/*
 * Writes timestamped log lines to the console and to one text file per day. Every logging entry
 * point funnels into Info(string, string). The PIN accessors read nothing; each call deletes a
 * leftover plaintext PIN file if one exists.
 */
using System;
using System.IO;

namespace MiriVo.Pki
{
    public class LogFactory
    {
        public const string APP_NAME = "MiriVo";
        /// <summary>
        /// A folder under the user's roaming application-data directory.
        /// </summary>
        public static string PKI_CONFIG_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MiriVo");
        public static string LOG_FOLDER_2 = null;

        public static void Error(Exception ex)
        {
            // Only the message is written; the exception type and stack trace are dropped.
            LogFactory.Info(ex.Message);
        }

        public static void Error(string log)
        {
            LogFactory.Info(log);
        }

        public static void WriteLine(string log)
        {
            LogFactory.Info(log);
        }

        public static void Info(string log)
        {
            try
            {
                // This catch covers Utils.GetLogFolder throwing, which happens before the inner
                // try is entered.
                LogFactory.Info(log, Utils.GetLogFolder());
            }
            catch (Exception)
            {

            }
        }

        // Location of a leftover plaintext PIN file; it is only ever deleted, never created.
        private static string GetLegacyPinPath()
        {
            return Path.Combine(Utils.GetFolderConfig(), "pin.txt");
        }

        private static void DeleteLegacyPlaintextPin()
        {
            try
            {
                string path = GetLegacyPinPath();
                if (File.Exists(path))
                {
                    File.Delete(path);
                    LogFactory.Info("Removed legacy plaintext PIN file.");
                }
            }
            catch (Exception ex)
            {
                // Logs only the exception's type name, not its message.
                LogFactory.Error("Could not remove legacy plaintext PIN file: " + ex.GetType().Name);
            }
        }

        /// <summary>Removes the legacy plaintext PIN file and always returns null.</summary>
        public static string GetPin()
        {
            // Called for the deletion side effect; nothing is read, and the result is always null.
            DeleteLegacyPlaintextPin();
            return null;
        }

        /// <summary>Removes the legacy plaintext PIN file; nothing is persisted.</summary>
        public static bool UpdatePIN(string pin)
        {
            DeleteLegacyPlaintextPin();
            return false;
        }

        public static void Info(string log, string logFolder)
        {
            try
            {
                DateTime dt = DateTime.Now;
                // Each line is local time to the second, a dash and the text. The file name uses
                // only the date, so all lines from one local day go into one file in logFolder.
                string lineLog = string.Format("{0} - {1}", dt.ToString("yyyy-MM-dd HH:mm:ss"), log);
                Console.WriteLine(lineLog);

                string logTime = dt.ToString("yyyy-MM-dd");
                File.AppendAllText(Path.Combine(logFolder, logTime + ".txt"), lineLog + Environment.NewLine);
            }
            catch
            {
                // never let logging break the caller; directory may not be writable
            }
        }
    }
}
