/*
 * Starts helper executables with elevation and controls the hardware monitor process. It finds the
 * monitor by process name, reports it as Running or Stopped, kills it, or launches it through a
 * Windows scheduled task.
 */
using Microsoft.Win32.TaskScheduler;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace Dorvevik
{
	public class HardwareMonitor
	{
		private string name = Assembly.GetExecutingAssembly().GetName().ToString();
		private string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

		public static bool RunAs(string processName)
		{
			// Looks first in the Program Files install folder and then next to the running
			// application; if neither holds the file, returns false without starting anything.
			string exePath = System.Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + @"\Corsair\ElmetecLINK2\" + processName;
			if (!File.Exists(exePath))
			{
				exePath = AppDomain.CurrentDomain.BaseDirectory + processName;
			}

			if (!File.Exists(exePath))
			{
				return false;
			}

			try
			{
				Process process = Process.Start(new ProcessStartInfo()
				{
					FileName = exePath,
					WindowStyle = ProcessWindowStyle.Normal,
					UseShellExecute = true,
					Verb = Environment.OSVersion.Version.Major >= 6 ? "runas" : ""
				});
				// Blocks the caller until the started program exits; a declined elevation prompt
				// throws and is reported as a failure.
				process.WaitForExit();
				return true;
			}
			catch (Exception)
			{
				MessageBox.Show("Unable to start boot loader; please check your installation.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
		}

		private static Process GetHWMonitorProcess()
		{
			Process[] processes = Process.GetProcessesByName(@"ElmetecLINK_HardwareMonitor");
			// When several instances run, only the first one returned is used.
			if (processes.Length > 0)
			{
				return processes[0];
			}

			return null;
		}

		public static string GetHWMonitorProcessStatus(string name = @"ElmetecLINK_HardwareMonitor")
		{
			if (GetHWMonitorProcess() != null)
			{
				return "Running";
			}
			else
			{
				return "Stopped";
			}
		}

		public static void StopHWMonitorProcess()
		{
			Process process = GetHWMonitorProcess();
			if (process != null)
			{
				process.Kill();
			}
		}

		public static void StartHWMonitorProcess()
		{
			// Does nothing if a monitor process already exists.
			if (GetHWMonitorProcessStatus(@"ElmetecLINK_HardwareMonitor") == "Running") return;

			using (TaskService taskService = new TaskService())
			{
				Task task = taskService.FindTask(@"Start ElmetecLINK Hardware Monitor", true);
				if (task != null)
				{
					// Gives up after 20 tries (5 s): the task may fail to start, or end before its state is read.
					int tries = 0;
					while (task.State != TaskState.Running && tries++ < 20)
					{
						task.Run();
						Thread.Sleep(250);
					}
				}
				// Waits a further 1.5 s in every case, even when no task was found, before callers
				// check the status.
				Thread.Sleep(1500);
			}
		}
	}
}
