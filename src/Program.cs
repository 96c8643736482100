/*
 * Replaces YouBit.exe in the working directory with the copy inside YouBit.zip, then relaunches
 * it. Main closes Explorer windows showing that directory, waits for the process whose id is
 * args[0] to exit, and uses WaitForFile to wait until the old executable is unlocked. It then
 * deletes the old executable, extracts the new one, deletes the zip and starts the new executable.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using SHDocVw;

namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args is null)
            {
                return;
            }

            foreach (InternetExplorer window in new ShellWindows())
            {
                // LocationURL uses forward slashes, so the directory's backslashes are swapped
                // before the substring test.
                if (Path.GetFileNameWithoutExtension(window.FullName).ToLower().Equals("explorer") &&
                    window.LocationURL.Contains(Directory.GetCurrentDirectory().Replace('\\', '/')))
                {
                    window.Quit();
                }
            }

            var zipPath   = Path.Combine(Directory.GetCurrentDirectory(), "YouBit.zip");
            var extractTo = Directory.GetCurrentDirectory();

            // wait for the original process to end
            try
            {
                // If args is empty, not numeric, or names an exited process, the exception is
                // swallowed and the update goes on without waiting.
                Process.GetProcessById(Convert.ToInt32(args[0])).WaitForExit();
            }
            catch (Exception)
            {
                // NOP
            }

            // The result is ignored; a missing file returns false at once, and the delete below
            // then has nothing to remove.
            WaitForFile(Path.Combine(Directory.GetCurrentDirectory(), "YouBit.exe"));
            File.Delete(Path.Combine(Directory.GetCurrentDirectory(), "YouBit.exe"));

            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    if (entry.FullName.Equals("YouBit.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        // give the kernel a moment to realize the original process is gone
                        Thread.Sleep(50);
                        // ExtractToFile does not overwrite, so this relies on the delete above
                        // having removed the old executable.
                        entry.ExtractToFile(Path.Combine(extractTo, entry.Name));
                    }
                }
            }

            File.Delete(zipPath);

            var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Directory.GetCurrentDirectory(), "YouBit.exe"),
                UseShellExecute = false
            };
            // The updater starts the new executable and exits without waiting for it.
            process.Start();
        }
        
        /// <summary>
        /// Polls every 500 ms until the file opens with exclusive read-write access. Returns true
        /// then, or false if the file is missing, and loops forever on any other persistent error.
        /// </summary>
        static bool WaitForFile(string fullPath)
        {
            while (true)
            {
                try
                {
                    using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 100))
                    {
                        stream.ReadByte();
                        break;
                    }
                }
                catch (FileNotFoundException)
                {
                    return false;
                }
                catch (Exception)
                {
                    Thread.Sleep(500);
                }
            }

            return true;
        }
    }
}
