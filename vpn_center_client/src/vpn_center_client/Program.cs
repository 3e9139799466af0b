using it.dratefen.simpleworkspace;
using it.dratefen.utility;
using it.dratefen.vpnbox.api;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using vpnbox_workspace;

namespace vpn_center_client
{
	static class Program
	{
		private const string MutexName = "VPN-CLIENT-COMMUNICATOR-FOR-VPNBOX2";
		private const string PipeName = "VPN_CLIENT_COMMUNICATOR_PIPE";

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main(string[] args)
		{
			// The mutex is created unowned. Only the WaitOne(0) below takes ownership, so the
			// first process to reach it becomes the instance that serves the pipe.
			Mutex mutex = new Mutex(false, MutexName);

			it.dratefen.simpleworkspace.Workspace.Configure(WorkspaceDirectory.ApplicationData, @"Dratefen\VPN Box 2\", "SENECAVPNBOX", 100, "Workspace.xml");
			vpnbox_workspace.Workspace.SetCulture();
			Directory.CreateDirectory(vpnbox_workspace.Workspace.DocumentsFolder);

			try
			{
				// A single argument naming an existing file is a command file. Its text is copied
				// to commands.vboxc in the documents folder, and the process ends without touching
				// the mutex or the pipe, whether or not another copy is running.
				if (args.Length == 1 && File.Exists(args[0]))
				{
					File.WriteAllText(Path.Combine(vpnbox_workspace.Workspace.DocumentsFolder, "commands.vboxc"), File.ReadAllText(args[0]));
					HelperDialog.DialogTitle = "Info";
					HelperDialog.InfoDialog(Properties.Resources.COMANDI_COPIATI);
				}
				else
				{
					// A zero timeout returns at once. True only for the process that acquires the
					// mutex.
					if (mutex.WaitOne(0, false))
					{
						// Start the pipe server in a separate thread
						Thread pipeServerThread = new Thread(StartPipeServer)
						{
							IsBackground = true
						};
						// The thread is a background thread, so its endless loop does not keep the
						// process alive after the main window closes.
						pipeServerThread.Start();

						Application.EnableVisualStyles();
						Application.SetCompatibleTextRenderingDefault(false);
						Application.Run(new Main(args));
					}
					else
					{
						// It's not the first instance, so send a signal to the existing one to show the window
						// and then exit
						try
						{
							// Use the named pipe to communicate with the existing instance
							using (NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
							{
								// Connect throws if no server accepts within 1000 ms, which ends
								// in the catch below.
								pipeClient.Connect(1000); // Timeout 1 seconds

								using (StreamWriter writer = new StreamWriter(pipeClient))
								{
									// The message is two lines: "SHOW", then the arguments joined
									// by NUL, which no argument holds. The server reads exactly
									// these two lines.
									writer.WriteLine("SHOW");
									writer.WriteLine(string.Join("\0", args));
									writer.Flush();
								}
							}
						}
						catch (Exception)
						{
							// If communication fails, show error
							HelperDialog.ErrorDialog("Impossibile comunicare con l'istanza esistente.", null);
						}
					}
				}
			}
			finally
			{
				if (mutex != null)
				{
					mutex.Close();
					mutex = null;
				}
			}
		}

		static void StartPipeServer()
		{
			while (true)
			{
				// Only one server instance may exist, so a new one is created after each client is
				// served.
				using (var pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, CreatePipeSecurity()))
				{
					pipeServer.WaitForConnection();

					using (StreamReader reader = new StreamReader(pipeServer))
					{
						string message = reader.ReadLine();

						if (message == "SHOW")
						{
							string line = reader.ReadLine();
							string[] args = (line == "") ? new string[0] : line.Split('\0');

							// Show the old main window
							ShowMainWindow(args);
						}
					}

					if (pipeServer.IsConnected)
					{
						pipeServer.Disconnect();
					}
				}
			}
		}

		private static PipeSecurity CreatePipeSecurity()
		{
			// Where the runtime has no Windows identities (Mono) the pipe keeps the system's own access
			// rules.
			if (Type.GetType("Mono.Runtime") != null)
				return null;
			PipeSecurity pipeSecurity = new PipeSecurity();
			using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
			{
				pipeSecurity.AddAccessRule(new PipeAccessRule(identity.User, PipeAccessRights.FullControl, AccessControlType.Allow));
			}
			// Only the current user gets an allow entry, and network logons are explicitly denied.
			pipeSecurity.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
			return pipeSecurity;
		}

		static void ShowMainWindow(string[] args)
		{
			// This method is called when another instance tries to start.
			// We need to bring the existing main window to the front.
			if (Application.OpenForms.Count > 0)
			{
				HelperLog.AppendInfoLog(MethodBase.GetCurrentMethod().ReflectedType.Name, "Restoring application instance ...");
				if (ApiParser.Debug)
					HelperLog.AppendDebugLog(MethodBase.GetCurrentMethod().ReflectedType.Name, string.Format("New args: {0}", string.Join(" ", args)));

				// The cast requires the first open form to be Main. Active services are stopped
				// before logging in with the new arguments, on the form's own thread.
				Main mainForm = (Main)Application.OpenForms[0];
				mainForm.Invoke(new Action(() =>
				{
					mainForm.StopActiveVPNServices(null);
					mainForm.AutoLogin(args);
					mainForm.Hide();
				}));
			}
		}
	}
}
