using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace MihomoLauncher.Services
{
	/// <summary>
	/// Mihomo's TUN and strict network binding need elevation. We create a Scheduled Task once
	/// (Run as administrator) so every normal MihomoLauncher start can run it without UAC and
	/// without MihomoLauncher itself needing admin rights. The task runs a copy of mihomo.exe in
	/// Program Files; setup refreshes it, so a new engine needs setup again.
	/// </summary>
	public static class MihomoSetup
	{
		public const string TaskName = "MihomoLauncher_mihomo";

		/// <summary>
		/// API is bound to localhost only, but a local secret is still needed so arbitrary local
		/// processes cannot read or rewrite proxy config. Generated once and persisted.
		/// </summary>
		public static bool EnsureSecret(AppConfig cfg)
		{
			if (cfg == null) return false;
			if (!string.IsNullOrEmpty(cfg.MihomoSecret)) return false;
			byte[] buf = new byte[24];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
			cfg.MihomoSecret = Convert.ToBase64String(buf).Replace("+", "").Replace("/", "").Replace("=", "");
			return true;
		}

		/// <summary>Start the elevated Mihomo launcher task (no UAC prompt after setup).</summary>
		public static void RunTask()
		{
			try
			{
				using (Process p = Process.Start(new ProcessStartInfo
				{
					FileName = "schtasks.exe",
					Arguments = "/Run /TN \"" + TaskName + "\"",
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				}))
				{
					if (p != null) p.WaitForExit(4000);
				}
			}
			catch
			{
			}
		}

		private static string XmlEscape(string s)
		{
			return (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		public static void EndTask()
		{
			try
			{
				using (Process p = Process.Start(new ProcessStartInfo
				{
					FileName = "schtasks.exe",
					Arguments = "/End /TN \"" + TaskName + "\"",
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				}))
				{
					if (p != null) p.WaitForExit(4000);
				}
			}
			catch
			{
			}
		}

		/// <summary>True if the scheduled task already exists.</summary>
		public static bool IsTaskInstalled()
		{
			try
			{
				using (Process p = Process.Start(new ProcessStartInfo
				{
					FileName = "schtasks.exe",
					Arguments = "/Query /TN \"" + TaskName + "\"",
					UseShellExecute = false,
					CreateNoWindow = true,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				}))
				{
					if (p == null) return false;
					p.WaitForExit(4000);
					return p.HasExited && p.ExitCode == 0;
				}
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// One UAC prompt: create/refresh the task and start it.
		/// </summary>
		public static bool InstallElevated(AppConfig cfg, out string error)
		{
			error = "";
			try
			{
				string exe = (cfg.MihomoExePath ?? "").Trim();
				if (exe.Length == 0 || !File.Exists(exe))
				{
					error = "Не найден mihomo.exe по указанному пути.";
					return false;
				}

				string workDir = AppConfigStore.ResolveMihomoWorkDir(cfg);
				Directory.CreateDirectory(workDir);

				// The task runs as SYSTEM, so it runs a copy in Program Files, which only administrators
				// can change: the exe at the configured path is writable by the user's own processes.
				string engine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MihomoLauncher", Path.GetFileName(exe));

				// Build the task from an XML file so arguments/paths with spaces stay well-formed.
				string taskXml = Path.Combine(Path.GetTempPath(), "mihomolauncher_mihomo_task.xml");
				string xml =
					"<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
					"<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
					"  <RegistrationInfo><SecurityDescriptor>D:(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;AU)</SecurityDescriptor></RegistrationInfo>\r\n" +
					"  <Triggers><LogonTrigger><Enabled>true</Enabled></LogonTrigger></Triggers>\r\n" +
					"  <Principals><Principal id=\"Author\"><UserId>S-1-5-18</UserId><RunLevel>HighestAvailable</RunLevel></Principal></Principals>\r\n" +
					"  <Settings>\r\n" +
					"    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\r\n" +
					"    <AllowHardTerminate>true</AllowHardTerminate>\r\n" +
					"    <AllowStartOnDemand>true</AllowStartOnDemand>\r\n" +
					"    <Enabled>true</Enabled>\r\n" +
					"    <Hidden>false</Hidden>\r\n" +
					"    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\r\n" +
					"    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\r\n" +
					"    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\r\n" +
					"  </Settings>\r\n" +
					"  <Actions Context=\"Author\"><Exec><Command>" + XmlEscape(engine) + "</Command><Arguments>-d \"" + XmlEscape(workDir) + "\"</Arguments></Exec></Actions>\r\n" +
					"</Task>\r\n";
				File.WriteAllText(taskXml, xml, System.Text.Encoding.Unicode);

				// Small batch file for the elevated step: kill any instance first, copy the exe, replace task.
				string batch = Path.Combine(Path.GetTempPath(), "mihomolauncher_mihomo_setup.bat");
				string cmd =
					"@echo off\r\n" +
					"schtasks /End /TN \"" + TaskName + "\" >nul 2>&1\r\n" +
					"schtasks /Delete /TN \"" + TaskName + "\" /F >nul 2>&1\r\n" +
					"taskkill /F /IM \"" + Path.GetFileName(exe) + "\" >nul 2>&1\r\n" +
					"mkdir \"" + Path.GetDirectoryName(engine) + "\" >nul 2>&1\r\n" +
					"copy /Y \"" + exe + "\" \"" + engine + "\" >nul\r\n" +
					"schtasks /Create /TN \"" + TaskName + "\" /XML \"" + taskXml + "\" /F\r\n" +
					"schtasks /Run /TN \"" + TaskName + "\"\r\n" +
					"exit /b %errorlevel%\r\n";
				File.WriteAllText(batch, cmd);

				var psi = new ProcessStartInfo
				{
					FileName = "cmd.exe",
					Arguments = "/c \"" + batch + "\"",
					UseShellExecute = true,
					Verb = "runas",
					WindowStyle = ProcessWindowStyle.Hidden,
				};
				using (Process p = Process.Start(psi))
				{
					if (p == null)
					{
						error = "Не удалось запустить настройку.";
						return false;
					}
					p.WaitForExit(20000);
				}

				return IsTaskInstalled();
			}
			catch (Win32Exception wx) when (wx.NativeErrorCode == 1223)
			{
				error = "Настройка отменена (нужны права администратора).";
				return false;
			}
			catch (Exception ex)
			{
				error = ex.Message;
				return false;
			}
		}
	}
}
