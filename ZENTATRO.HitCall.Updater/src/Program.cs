/*
 * Replaces a running application with an updated install. Main ends the process given by id in the
 * arguments, runs the installer silently once that process has exited, deletes the installer, then
 * relaunches the application. Any failure starts the application without updating.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ZENTATRO.HitCall.Updater
{
    class Program
    {
        /// <summary>
        /// Run main application after updating process
        /// </summary>
        public static void StartMainApp(string app_path)
        {
            var newProcess = new Process
            {
                StartInfo =
                {
                    FileName = app_path,
                    WindowStyle = ProcessWindowStyle.Normal
                }
            };
            newProcess.Start();
            // Ends this updater as soon as the application has been launched.
            Process.GetCurrentProcess().Kill();
        }


        /// <summary>
        /// Run installer to get the latest version
        /// </summary>
        /// <param name="installer_path">Installer path</param>
        /// <param name="mainApp_startup_path">Main app startup path</param>
        public static void RunInstaller(string installer_path, string mainApp_startup_path)
        {
            try
            {
                // EnableRaisingEvents is required for the Exited handler below to fire.
                var installer = new Process
                {
                    StartInfo =
                    {
                        FileName = installer_path,
                        Arguments = "/S"
                    },
                    EnableRaisingEvents = true
                };

                installer.Exited += (obj, e) =>
                {
                    File.Delete(installer_path);
                    StartMainApp(mainApp_startup_path); 
                    Process.GetCurrentProcess().Kill();
                };

                installer.Start();

            }
            catch (Exception)
            {
                // If the installer cannot start, the application is relaunched on its current
                // version.
                StartMainApp(mainApp_startup_path);
            }
        }


        static void Main(string[] args)
        {
            if (args.Length >= 3)
            {
                // Expected arguments are the process id, the application path and the installer
                // path.
                int main_processId = Convert.ToInt32(args[0]);
                string main_processPath = args[1];
                

                try
                {
                    var updatingProcess = Process.GetProcessById(main_processId);
                    if (!updatingProcess.HasExited)
                    {
                        // The handler is attached before Kill so that the exit is observed and the
                        // install follows it.
                        updatingProcess.EnableRaisingEvents = true;
                        updatingProcess.Exited += (obj, e) =>
                            {
                                RunInstaller(args[2], main_processPath);
                            };

                        updatingProcess.Kill();
                    }
                    else
                    {
                        // The process had already exited, so the installer runs at once.
                        RunInstaller(args[2], main_processPath);
                    }
                }
                catch (Exception)
                {
                    // For example, when no process has that id, the installer is removed and the
                    // application started as it is.
                    File.Delete(args[2]);
                    StartMainApp(main_processPath);
                }


                // Keeps Main alive so the Exited handlers can run before the updater ends.
                Console.ReadLine();
            }
        }
    }
}
