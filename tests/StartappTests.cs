/*
 * Runs the built Startapp.exe under mono in a copied app folder against a local repository whose
 * project Hello serves one file and a version. It then checks the exit code, the console output,
 * the downloaded file and the log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class StartappTests
    {
        private readonly string app = Files.NewFolder();
        private readonly string repository = Files.NewFolder();

        public StartappTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test's base directory to the folder holding Startapp.slnx;
            // trimming the slash makes GetDirectoryName return the parent folder.
            while (!File.Exists(Path.Combine(root, "Startapp.slnx")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            foreach (string file in Directory.GetFiles(Path.Combine(root, "bin"), "*.dll"))
                File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
            File.Copy(Path.Combine(root, "bin", "Startapp.exe"), Path.Combine(app, "Startapp.exe"));
            string hello = Directory.CreateDirectory(Path.Combine(repository, "Hello")).FullName;
            // The updater trims the trailing newline, so the app later reports version 2.0.
            Files.Write(hello, "version.txt", "2.0\n");
            Files.Write(hello, "notes.txt", "notes");
            // notes.txt is absent from the app folder, so it counts as changed and is downloaded.
            Files.Write(hello, "filelist.txt", "notes.txt=" + Files.Md5("notes"));
        }

        private int exitCode;

        private string Start(string assembly, string arguments)
        {
            // The config is rewritten before each run so that each test chooses the assembly to
            // load.
            Files.Write(app, "Startapp.exe.config", "<configuration><appSettings>"
                + "<add key=\"repository\" value=\"" + Files.Url(repository) + "\" /><add key=\"project\" value=\"Hello\" />"
                + "<add key=\"assembly\" value=\"" + assembly + "\" /><add key=\"type\" value=\"Hello.App\" /></appSettings></configuration>");
            // Output is read to the end before WaitForExit so a full pipe cannot stall the child
            // process; the exit code is kept in exitCode.
            Process startapp = Process.Start(new ProcessStartInfo("mono", "Startapp.exe " + arguments) { WorkingDirectory = app, UseShellExecute = false, RedirectStandardOutput = true });
            string output = startapp.StandardOutput.ReadToEnd();
            startapp.WaitForExit();
            exitCode = startapp.ExitCode;
            return output;
        }

        [Fact]
        public void StartappUpdatesAndStartsTheConfiguredType()
        {
            string output = Start("Hello.dll", "alpha beta");
            Assert.Equal(0, exitCode);
            Assert.Equal("notes", File.ReadAllText(Path.Combine(app, "notes.txt")));
            Assert.Contains("Hello.App started, arguments: alpha beta", output);
            Assert.Contains("Hello.App version: 2.0", output);
            Assert.Contains("StartApp UPDATE Hello UPDATED", File.ReadAllText(Path.Combine(app, "Startapp.exe." + Environment.UserName + ".log")));
        }

        [Fact]
        public void StartappExitsWithOneWhenTheAssemblyCannotBeLoaded()
        {
            // With Missing.dll the test expects the load message, exit code 1 and no downloaded
            // notes.txt.
            Assert.Contains("Cannot Load dll: Missing.dll", Start("Missing.dll", "noud"));
            Assert.Equal(1, exitCode);
            Assert.False(File.Exists(Path.Combine(app, "notes.txt")));
        }
    }
}
