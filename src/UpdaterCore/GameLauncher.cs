/*
 * Starts a game executable from its own folder and reports whether it started; the public overload
 * calls Process.Start and disposes the returned Process at once without waiting for the game,
 * while the internal overload takes the launch action as a parameter.
 */
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System;

namespace UpdaterCore
{
    public static class GameLauncher
    {
        private const int ElevationRequired = 740;
        private const int CancelledByUser = 1223;

        public static bool Start(string executablePath)
        {
            return Start(executablePath, delegate(ProcessStartInfo info)
            {
                using (Process.Start(info))
                {
                }
            });
        }

        internal static bool Start(string executablePath, Action<ProcessStartInfo> start)
        {
            if (start == null) { throw new ArgumentNullException("start"); }
            if (String.IsNullOrWhiteSpace(executablePath))
                throw new ArgumentException("Не указан файл запуска игры.", "executablePath");
            // Only a path ending in .exe, compared without case, is accepted, and the working
            // directory is that file's folder.
            string gamePath = Path.GetFullPath(executablePath);
            if (!String.Equals(Path.GetExtension(gamePath), ".exe", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Файл запуска игры должен иметь расширение .exe.", "executablePath");
            string folder = Path.GetDirectoryName(gamePath);
            try
            {
                try
                {
                    start(new ProcessStartInfo
                    {
                        FileName = gamePath,
                        WorkingDirectory = folder,
                        UseShellExecute = false
                    });
                }
                catch (Win32Exception ex)
                {
                    // Only the error named ElevationRequired leads to a second attempt through the
                    // shell with the runas verb; any other Win32 error goes to the outer handler.
                    if (ex.NativeErrorCode != ElevationRequired) { throw; }
                    start(new ProcessStartInfo
                    {
                        FileName = gamePath,
                        WorkingDirectory = folder,
                        UseShellExecute = true,
                        Verb = "runas"
                    });
                }
                return true;
            }
            catch (Win32Exception ex)
            {
                // The outer handler covers both attempts, so CancelledByUser from either one
                // yields false instead of an exception.
                if (ex.NativeErrorCode == CancelledByUser) { return false; }
                throw;
            }
        }
    }
}
