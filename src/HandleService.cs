/*
 * Queries and controls the Windows service named in getStatus. getStatus maps the
 * ServiceController status onto its own enum and reports NotInstalled for any failure.
 * installService runs the responder executable from servicePath with "-install" and waits for it
 * to finish. startService runs sc.exe and, on a nonzero exit code, turns that code into message
 * text through "net helpmsg".
 */
using System;
using System.Diagnostics;
using System.Security.Principal;
using System.ServiceProcess;

namespace MDNSServices {
	public static class HandleService
	{
        /// <summary>
        /// The path is concatenated directly with the executable name, so any replacement path
        /// needs a trailing separator.
        /// </summary>
        private const string m_DefaultServicePath = ".\\";
        private static string m_ServicePath = HandleService.m_DefaultServicePath;

        public static string servicePath {
            get { return m_ServicePath; }
            set { m_ServicePath = value; }
        }

        /// <summary>
        /// These are this class's own numbers, not ServiceControllerStatus values; NotInstalled has
        /// no counterpart there.
        /// </summary>
        public enum ServiceStatus_t : int {
            ContinuePending = 0,
            Paused,
            PausePending,
            Running,
            StartPending,
            Stopped,
            StopPending,
            NotInstalled
        };

        public static ServiceStatus_t getStatus {
            get 
            {
                // Reading Status throws when no service has this name; the catch below turns that
                // into NotInstalled.
                ServiceController sc = new ServiceController();
                sc.ServiceName = @"Bonjour Service";
                try {
                    switch (sc.Status) {
                        case ServiceControllerStatus.ContinuePending:
                            return ServiceStatus_t.ContinuePending;
                        case ServiceControllerStatus.Paused:
                            return ServiceStatus_t.Paused;
                        case ServiceControllerStatus.PausePending:
                            return ServiceStatus_t.PausePending;
                        case ServiceControllerStatus.Running:
                            return ServiceStatus_t.Running;
                        case ServiceControllerStatus.StartPending:
                            return ServiceStatus_t.StartPending;
                        case ServiceControllerStatus.Stopped:
                            return ServiceStatus_t.Stopped;
                        case ServiceControllerStatus.StopPending:
                            return ServiceStatus_t.StopPending;
                        default:
                            return ServiceStatus_t.NotInstalled;
                    }

			    } catch {
				    return ServiceStatus_t.NotInstalled;
			    } finally {
				    sc.Close();
			    }
            }
        }

        /// <summary>
		/// Installs a service
		/// </summary>
		/// <returns>Returns true on success.</returns>
		public static bool installService() {
            // Blocks until the installer exits and reports success only for exit code 0.
            Process p = new Process();
            p.StartInfo.UseShellExecute = true;
			p.StartInfo.FileName = HandleService.servicePath + @"mdnsresponder.exe";
			p.StartInfo.Arguments = "-install";
			p.StartInfo.CreateNoWindow = false;
            p.Start();
            p.WaitForExit();
            if (p.ExitCode == 0) {
                return true;
            } else {
                return false;
            }
        }
					
		/// <summary>
		/// Starts a service
		/// </summary>
		/// <returns>On success NULL, otherwise error message.</returns>
		public static string startService() {
            Process wProcess = new Process();
            string sError = null;
			try {
                WindowsIdentity wi = WindowsIdentity.GetCurrent();
                WindowsPrincipal wp = new WindowsPrincipal(wi);

                bool runAsAdmin = wp.IsInRole(WindowsBuiltInRole.Administrator);
                
                wProcess.StartInfo.FileName = "sc.exe";
                wProcess.StartInfo.Arguments = "start \"Bonjour Service\"";

                // Requests elevation on Windows 6 and later, and on older versions only when the
                // user is not an administrator.
                if (Environment.OSVersion.Version.Major >= 6 || runAsAdmin == false) {
                        wProcess.StartInfo.Verb = "runas";
                }

				wProcess.Start();
				// Waits at most 10 seconds; if sc.exe is still running, reading ExitCode throws
				// and the exception message becomes the result.
				wProcess.WaitForExit(10000);
				if (wProcess.ExitCode != 0) {
                    // "net helpmsg <code>" prints the system message text for the exit code, which
                    // is then returned trimmed.
                    Process wErrProcess = new Process { StartInfo = { FileName = "net" } };
                    wErrProcess.StartInfo.Arguments = "helpmsg " + wProcess.ExitCode;
                    wErrProcess.StartInfo.UseShellExecute = false;
                    wErrProcess.StartInfo.RedirectStandardOutput = true;
                    wErrProcess.Start();
                    sError = wErrProcess.StandardOutput.ReadToEnd().Trim();
                    wErrProcess.WaitForExit();
                    wErrProcess.Close();
				}
			} catch (Exception ex) {
                sError = ex.Message;
			} finally {
				wProcess.Close();
			}
			
            // Null means sc.exe exited with code 0.
            return sError;
		}
	}
}
