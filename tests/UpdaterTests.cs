/*
 * Runs the updater's non-public static Main, found by reflection in the assembly that holds
 * ShellWindows, against a temporary folder containing a YouBit.zip. Each run then checks that
 * YouBit.exe holds the new script, that other.txt and the zip are absent, and that the script ran.
 * One test fills the static ShellWindows.Windows list and passes a short-lived process id to see
 * which windows remain. Both tests change the process-wide current directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SHDocVw;
using Xunit;

namespace Updater.Tests
{
    public class UpdaterTests
    {
        // runs the updater in dir, which holds a YouBit.zip with the new YouBit.exe and, if oldExe, the old one, and checks the update
        static void Update(string dir, bool oldExe, params string[] args)
        {
            Directory.SetCurrentDirectory(dir);
            if (oldExe)
            {
                File.WriteAllText("YouBit.exe", "old");
            }
            // Shell script that creates "ran" in the current directory, so the test can see the
            // new exe was started.
            const string newExe = "#!/bin/sh\ntouch ran\n";
            using (var zip = ZipFile.Open("YouBit.zip", ZipArchiveMode.Create))
            {
                var exe = zip.CreateEntry("YouBit.exe");
                // Unix mode 100755 (regular file, rwxr-xr-x) goes in the high 16 bits, so the
                // extracted file is executable.
                exe.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (var writer = new StreamWriter(exe.Open()))
                {
                    writer.Write(newExe);
                }
                zip.CreateEntry("other.txt");
            }

            // Wait returns false if Main has not finished within 10 seconds, which fails the test
            // instead of hanging it.
            Assert.True(Task.Run(() => typeof(ShellWindows).Assembly.GetType("Updater.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args })).Wait(10000));

            Assert.Equal(newExe, File.ReadAllText("YouBit.exe"));
            Assert.False(File.Exists("other.txt"));
            Assert.False(File.Exists("YouBit.zip"));
            // Polls for up to 5 seconds, since the script may still be running after Main returns.
            Assert.True(SpinWait.SpinUntil(() => File.Exists("ran"), 5000));
        }

        [Fact]
        public void ClosesExplorerOnFolderWaitsForProcessAndUpdates()
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            var onFolder = new InternetExplorer { FullName = "/windows/explorer.exe", LocationURL = "file://" + dir };
            var elsewhere = new InternetExplorer { FullName = "/windows/explorer.exe", LocationURL = "file:///elsewhere" };
            var otherProgram = new InternetExplorer { FullName = "/windows/notepad.exe", LocationURL = "file://" + dir };
            // Windows is static, so leftovers from other runs are removed first.
            ShellWindows.Windows.Clear();
            ShellWindows.Windows.AddRange(new[] { onFolder, elsewhere, otherProgram });
            var sleep = Process.Start("sleep", "1");

            Update(dir, true, sleep.Id.ToString());

            // Only the explorer.exe window whose location is the test folder should be gone.
            Assert.Equal(new[] { elsewhere, otherProgram }, ShellWindows.Windows);
            Assert.True(sleep.HasExited);
        }

        [Fact]
        public void UpdatesWithoutProcessIdOrOldExe()
        {
            Update(Directory.CreateTempSubdirectory().FullName, false);
        }
    }
}
