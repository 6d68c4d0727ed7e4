/*
 * Runs swop.exe as a Mono child process in a fresh temp folder, then checks the folder's files and
 * swop's console output. Each test builds its own folder layout, calls run_swop, asserts on the
 * result and deletes the folder. The three cases are a full update with a start script, a folder
 * with no update_data, and an update whose folder cleanup throws.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace swop.tests
{
    // Runs the built swop.exe under Mono in a new folder, the way users run it.
    public class ProgramTests
    {
        /// <summary>
        /// Copies the built swop.exe into folder and returns everything swop wrote to stdout.
        /// File.Copy does not overwrite, so folder must not already hold a swop.exe.
        /// </summary>
        static string run_swop(string folder, string program)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "swop.exe"), Path.Combine(folder, "swop.exe"));
            ProcessStartInfo info = new ProcessStartInfo("mono")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.ArgumentList.Add("swop.exe");
            info.ArgumentList.Add(program);
            // The code's paths use backslashes; this makes Mono take them.
            info.Environment["MONO_IOMAP"] = "all";
            using (Process swop = Process.Start(info))
            {
                // swop ends with Console.ReadKey.
                swop.StandardInput.Close();
                // Reading to the end before WaitForExit keeps a full output pipe from blocking the
                // child while this side waits.
                string output = swop.StandardOutput.ReadToEnd();
                swop.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void update_replaces_the_folder_and_starts_the_program()
        {
            string folder = Directory.CreateTempSubdirectory("swop").FullName;
            string update = Path.Combine(folder, "update_data");
            File.WriteAllText(Path.Combine(folder, "app.txt"), "old");
            Directory.CreateDirectory(Path.Combine(folder, "old_dir"));
            File.WriteAllText(Path.Combine(folder, "old_dir", "old.txt"), "old");
            Directory.CreateDirectory(Path.Combine(update, "new_dir"));
            File.WriteAllText(Path.Combine(update, "app.txt"), "new");
            File.WriteAllText(Path.Combine(update, "new_dir", "new.txt"), "new");
            File.WriteAllText(Path.Combine(update, "start.sh"), "#!/bin/sh\necho started > started.txt\n");
            // The script is started as a program, so it needs the execute bit.
            File.SetUnixFileMode(Path.Combine(update, "start.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // The new swop.exe starts with the running one's bytes, as Mono maps the running file.
            byte[] swop_exe = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "swop.exe"));
            // Three extra bytes make the installed swop.exe one byte-count longer than the running
            // one, so the check further down can tell the copies apart by size alone.
            File.WriteAllBytes(Path.Combine(update, "swop.exe"), [.. swop_exe, .. "new"u8]);

            string output = run_swop(folder, "start.sh");

            string marker = Path.Combine(folder, "started.txt");
            // The script runs in its own process and may finish after swop exits, so this polls
            // for up to 50 × 100 ms = 5 s.
            for (int i = 0; i < 50 && !File.Exists(marker); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(marker));
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "app.txt")));
            Assert.False(Directory.Exists(Path.Combine(folder, "old_dir")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "new_dir", "new.txt")));
            // A successful update leaves no update_data behind.
            Assert.False(Directory.Exists(update));
            Assert.Equal(swop_exe.Length + 3, new FileInfo(Path.Combine(folder, "swop.exe")).Length);
            Assert.Contains("done...", output);
            // Reached only if every assert passes, so a failing run leaves its temp folder in
            // place.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void without_update_data_nothing_changes()
        {
            string folder = Directory.CreateTempSubdirectory("swop").FullName;
            File.WriteAllText(Path.Combine(folder, "app.txt"), "old");

            // The script name points at nothing; with no update_data there is nothing to start or
            // replace.
            string output = run_swop(folder, "missing.sh");

            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "app.txt")));
            Assert.Contains("done...", output);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void failed_update_is_reported_and_keeps_update_data()
        {
            string folder = Directory.CreateTempSubdirectory("swop").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "update_data"));
            // A subfolder that holds a swop.exe is not emptied, so deleting it throws.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "swop.exe"), "old");

            string output = run_swop(folder, "missing.sh");

            // Run as root, swop is administrator: it reports the error rather than restarting.
            Assert.Contains("not empty", output);
            // After the failure the update data stays in place.
            Assert.True(Directory.Exists(Path.Combine(folder, "update_data")));
            Directory.Delete(folder, true);
        }
    }
}
