/*
 * Launches a configured application: it reads the repository, project, assembly and type settings,
 * optionally runs an update step, then starts the application through its entry method.
 * Command-line arguments starting with "verb" or "noud" turn on verbose error boxes or skip
 * updating, and the full argument array is passed unchanged to both the updater and the started
 * application. Update failures are logged and do not stop the launch, while a failed start ends
 * the process with exit code 1.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Startapp
{
    class Program
    {
        private static readonly string logfile = Application.ExecutablePath+"."+Environment.UserName+".log";
        /// <summary>
        /// Matches any platform name containing "win" once lowercased, e.g. Win32NT gives true and
        /// Unix gives false.
        /// </summary>
        private static readonly bool isWindows = Environment.OSVersion.Platform.ToString().ToLower().Contains("win");
        private static void Message(string message)
        {
            if (isWindows)
            {
                MessageBox.Show(message);
            }
            else
            {
                Console.WriteLine(message);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            Log("StartApp BEGIN {0}", DateTime.Now);
            string path = AppDomain.CurrentDomain.BaseDirectory;
            var repository = ConfigurationManager.AppSettings.Get("repository");
            var project = ConfigurationManager.AppSettings.Get("project");
            var assembly = ConfigurationManager.AppSettings.Get("assembly");
            var type = ConfigurationManager.AppSettings.Get("type");
            bool verbose = false;
            bool update = true;
            if (args != null)
            {
                // Prefix matching means "verbose" also works, and a flag stays set whatever
                // follows.
                args.ToList().ForEach(arg =>
                {
                    if (arg.StartsWith("verb"))
                    {
                        verbose = true;
                    }
                    else if (arg.StartsWith("noud"))
                    {
                        update = false;
                    }
                });
            }
            // The updater is processed before the configured project, and each is wrapped
            // separately so one failure does not skip the other.
            string[] updateNames = new string[] { "Updater", project };
            if (update)
            {
                foreach (var updateName in updateNames)
                {
                    try
                    {
                        Update(args, path, repository, updateName);
                    }
                    catch (Exception x)
                    {
                        string message = string.Format("Updating Project Exception:{0}{1}", Environment.NewLine, x.Message);
                        Log(message);
                        if (verbose)
                        {
                            Message(message);
                        }
                    }
                }
            }
            Log("StartApp STARTING {0}: {1}", assembly, type);
            try
            {
                DllLoader.Dll.Call(Path.Combine(path, assembly), type, "Start", new object[] { args });
            }
            catch (Exception x)
            {
                Log("StartApp EXIT with Eception: {0}", x.ToString());
                // Placeholder {1} is the assembly name and {2} the error text, separated by a
                // newline ({0}).
                Message(string.Format("Cannot Load dll: {1}{0}{2}", Environment.NewLine, assembly, x.Message));
                Environment.Exit(1);
            }
            Log("StartApp DONE");
        }

        private static bool Update(string[] args, string path, string repository, string project)
        {
            Log("StartApp UPDATE {0} START", project);
            // The boolean result is only logged here; Main ignores it.
            var updated = (bool)DllLoader.Dll.Call(Path.Combine(path, "Updater.dll"), "SimpleGuiUpdater.Plugin", "Update", new object[] { args, path, repository, project });
            Log("StartApp UPDATE {0} {1}", project, updated ? "UPDATED" : "DONE");
            return updated;
        }

        static void Log(string format, params object[] arg)
        {
            // With no arguments the text is not parsed as a format string, so braces inside a
            // preformatted message are written as they are.
            var line = arg.Length == 0 ? format : string.Format(format, arg);
            Console.WriteLine(line);
            try
            {
                // Appends to a per-user log beside the executable; any file error is swallowed so
                // logging never aborts the launch.
                var writer = new StreamWriter(logfile, true);
                writer.WriteLine(line);
                writer.Close();
            }
            catch (Exception)
            { }
        }
    }
}
