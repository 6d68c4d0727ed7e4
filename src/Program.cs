/*
 * Applies an update staged in an update_data subfolder of the working directory: it deletes the
 * folder's contents except the update folder and swop.exe, copies the staged tree over it, removes
 * the staged folder, then starts the program named by the first argument. Deletion recurses
 * through delete_folder, which ends processes named after a file it can't delete and retries.
 * Copying recurses through copy_directory_files. Any exception that escapes this sequence restarts
 * the program elevated when it isn't already running as administrator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace swop
{
    class Program
    {
        /// <summary>
        /// A relative name, checked against the working directory, and skipped by name at every
        /// depth during deletion.
        /// </summary>
        static string update_folder = "update_data";
        static string this_file = "swop";
        /// <summary>
        /// Captured once at type initialisation; delete_folder compares paths against it to decide
        /// which folder to keep.
        /// </summary>
        static string this_folder = Environment.CurrentDirectory;
        static void Main(string[] args)
        {
            // The elevated restart in the catch passes the same arguments and folder.
            try
            {
                // Runs only when both the staged folder and swop.exe are in the working directory;
                // otherwise nothing is changed.
                if (Directory.Exists(update_folder) && File.Exists(this_file + ".exe"))
                {
                    // false keeps files named swop.exe during this clearing pass; the later call
                    // with true removes everything in the staged folder, including that file.
                    delete_folder(this_folder, false);
                    copy_directory_files(this_folder + "\\" + update_folder, this_folder);
                    delete_folder(this_folder + "\\" + update_folder, true);
                    try
                    {
                        // With no arguments, args[0] throws, and the empty catch skips the launch.
                        if (File.Exists(args[0]))
                        {
                            Process.Start(args[0]);
                        }
                    }
                    catch
                    {

                    }

                }
            }
            catch (Exception e) { if (!IsAdministrator()) { Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "\"" + string.Join("\" \"", args) + "\"") { Verb = "runas", WorkingDirectory = this_folder }); } else { Console.WriteLine(e.Message); } }

            Console.WriteLine("done...");
            Console.ReadKey();
        }
        static bool IsAdministrator()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent()))
                    .IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Mirrors dir's tree into destination, creating each subfolder before recursing into it
        /// and overwriting existing files.
        /// </summary>
        static void copy_directory_files(string dir, string destination)
        {
            DirectoryInfo directory = new DirectoryInfo(dir);
            foreach (DirectoryInfo di in directory.GetDirectories())
            {
                Directory.CreateDirectory(destination + "\\" + di.Name);
                copy_directory_files(di.FullName, destination + "\\" + di.Name);
            }
            foreach (FileInfo fi in directory.GetFiles())
            {
                try
                {
                    // A file that can't be overwritten, such as a locked one, throws here and keeps
                    // its old content.
                    File.Copy(fi.FullName, destination + "\\" + fi.Name, true);
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Clears name depth first: subfolders other than update_folder, then its files, then the
        /// folder itself unless it is this_folder. Directory.Delete sits outside any try, so a
        /// folder left non-empty throws up to Main.
        /// </summary>
        static void delete_folder(string name, bool all)
        {
            DirectoryInfo directory = new DirectoryInfo(name);

            foreach (DirectoryInfo di in directory.GetDirectories())
            {
                if (di.Name != update_folder)
                {
                    delete_folder(di.FullName, all);
                }
            }
            foreach (FileInfo fi in directory.GetFiles())
            {
                try
                {
                    if (fi.Name != this_file + ".exe" || all)
                    {
                        try
                        {
                            File.Delete(fi.FullName);
                        }
                        catch
                        {
                            // A file that can't be deleted ends the processes named as the file
                            // without its extension, then is deleted again. A name with no dot
                            // makes Substring throw, which the outer catch absorbs.
                            end_process(fi.Name.Substring(0, fi.Name.LastIndexOf('.')));
                            File.Delete(fi.FullName);
                        }
                    }
                }
                catch { }
            }
            if (name != this_folder)
            {
                Directory.Delete(name);
            }

        }

        /// <summary>
        /// Kills each process with this name and waits for it to exit, so the retried File.Delete
        /// finds the file released. The two caught exception types are ignored for each process.
        /// </summary>
        static void end_process(string name)
        {
            foreach (Process prg in Process.GetProcessesByName(name))
            {
                try
                {
                    prg.Kill();
                    prg.WaitForExit();
                }
                catch (System.ComponentModel.Win32Exception)
                {

                }
                catch (System.InvalidOperationException)
                {

                }
            }
        }
    }
}
