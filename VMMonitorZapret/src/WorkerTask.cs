/*
 * Installs a copy of the running assembly under Program Files, in a folder named after its SHA-256
 * hash. It registers that copy as a task that runs as SYSTEM and can later run or delete the task.
 * Install, TryRun and Remove all find the task through Channel, so the same edition and sid must
 * be passed to each. ProtectedPath maps a file to the path its content should live at. Comparing a
 * path with ProtectedPath of that same path proves the file holds the bytes its folder name
 * claims.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;

namespace VMMonitor.Zapret
{
	/// <summary>
	/// Installs and starts the network helper as a scheduled task
	/// running under the SYSTEM account.
	/// </summary>
	internal static class WorkerTask
	{
		/// <summary>
		/// Last segment of every protected path, so the retiring check in TryRun only accepts
		/// actions ending in this name.
		/// </summary>
		internal const string FileName = "VMMonitorZapret.exe";

		internal static string Storage
		{
			get
			{
				// The 64-bit view makes a 32-bit process still read the 64-bit Program Files
				// value.
				using (var hklm = RegistryKey.OpenBaseKey(
					RegistryHive.LocalMachine,
					RegistryView.Registry64))
				using (var currentVersion = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion"))
				{
					var programFiles = currentVersion
						?.GetValue("ProgramFilesDir") as string;
					// Empty or relative values are rejected so the helper is never placed relative
					// to the current directory.
					if (string.IsNullOrEmpty(programFiles)
					    || !Path.IsPathRooted(programFiles))
					{
						throw new IOException(
							"Не найден системный каталог Program Files.");
					}
					return Path.Combine(programFiles, "VM Monitor Network");
				}
			}
		}

		/// <summary>
		/// For example, edition "Pro" and sid "S-1-5-21-1" give "DalvoVia.Pro.Zapret.S-1-5-21-1", a
		/// task in the scheduler's root folder.
		/// </summary>
		internal static string Channel(string edition, string sid)
		{
			return "DalvoVia." + edition + ".Zapret." + sid;
		}

		/// <summary>
		/// The ProgID lookup throws if it is missing. Connect with no arguments targets the local
		/// machine with the caller's credentials.
		/// </summary>
		private static dynamic Scheduler()
		{
			dynamic scheduler = Activator.CreateInstance(
				Type.GetTypeFromProgID("Schedule.Service", true));
			scheduler.Connect();
			return scheduler;
		}

		/// <summary>
		/// SHA-256 gives 32 bytes, which BitConverter writes as dash-separated pairs. Removing the
		/// dashes leaves 64 uppercase hex characters, so the result is Storage\&lt;64
		/// hex&gt;\VMMonitorZapret.exe.
		/// </summary>
		private static string ProtectedPath(string source)
		{
			using (var stream = File.OpenRead(source))
			using (var sha = SHA256.Create())
			{
				var hash = BitConverter.ToString(sha.ComputeHash(stream))
					.Replace("-", "");
				return Path.Combine(Storage, hash, FileName);
			}
		}

		internal static bool TryRun(
			string source,
			string edition,
			string sid,
			bool retiring = false)
		{
			try
			{
				var protectedPath = ProtectedPath(source);
				// In normal mode the current source must already be installed. Retiring mode skips
				// this and checks the task's own target instead.
				if (!retiring && !File.Exists(protectedPath)) return false;

				dynamic scheduler = Scheduler();
				dynamic task = scheduler.GetFolder("\\")
					.GetTask(Channel(edition, sid));
				// Only the first action is checked. Install creates exactly one.
				string target = task.Definition.Actions.Item(1).Path;
				// Retiring accepts any existing file whose path equals the hash-derived path of
				// its own content. Normal mode demands the exact copy of the given source.
				var trusted = retiring
					? File.Exists(target)
					  && string.Equals(
						target,
						ProtectedPath(target),
						StringComparison.OrdinalIgnoreCase)
					: string.Equals(
						target,
						protectedPath,
						StringComparison.OrdinalIgnoreCase);
				if (!trusted) return false;
				// A missing task surfaces as COMException and a missing source as
				// FileNotFoundException. Both end as false, like a failed check.
				task.Run(null);
				return true;
			}
			catch (COMException)
			{
				return false;
			}
			catch (FileNotFoundException)
			{
				return false;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}

		/// <summary>
		/// Unlike TryRun, nothing is caught here, so scheduler errors reach the caller.
		/// </summary>
		internal static void Remove(string edition, string sid)
		{
			dynamic scheduler = Scheduler();
			scheduler.GetFolder("\\").DeleteTask(Channel(edition, sid), 0);
		}

		internal static void Install(string edition, string sid)
		{
			var source = Assembly.GetExecutingAssembly().Location;
			var destination = ProtectedPath(source);

			// Keep all modification rights with Administrators/SYSTEM. Users
			// may execute the helper, but cannot replace it.
			var machineOwner = new SecurityIdentifier(
				WellKnownSidType.BuiltinAdministratorsSid, null);
			var protectedFolder = new DirectorySecurity();
			protectedFolder.SetOwner(machineOwner);
			// Inherited entries are discarded, so only the three rules below apply.
			protectedFolder.SetAccessRuleProtection(true, false);
			InheritanceFlags protectedInheritance =
				InheritanceFlags.ContainerInherit
				| InheritanceFlags.ObjectInherit;
			protectedFolder.AddAccessRule(new FileSystemAccessRule(
				machineOwner, FileSystemRights.FullControl,
				protectedInheritance, PropagationFlags.None,
				AccessControlType.Allow));
			protectedFolder.AddAccessRule(new FileSystemAccessRule(
				new SecurityIdentifier(
					WellKnownSidType.LocalSystemSid, null),
				FileSystemRights.FullControl,
				protectedInheritance, PropagationFlags.None,
				AccessControlType.Allow));
			protectedFolder.AddAccessRule(new FileSystemAccessRule(
				new SecurityIdentifier(
					WellKnownSidType.BuiltinUsersSid, null),
				FileSystemRights.ReadAndExecute,
				protectedInheritance, PropagationFlags.None,
				AccessControlType.Allow));
			// A folder that is a reparse point could redirect the copy elsewhere, so installation
			// stops.
			if ((Directory.CreateDirectory(Storage, protectedFolder).Attributes
				& FileAttributes.ReparsePoint) != 0)
			{
				throw new IOException("Некорректный каталог помощника.");
			}
			if ((Directory.CreateDirectory(
				Path.GetDirectoryName(destination),
				protectedFolder).Attributes
				& FileAttributes.ReparsePoint) != 0)
			{
				throw new IOException("Некорректный каталог версии.");
			}

			if (!File.Exists(destination))
			{
				// The GUID suffix and CreateNew keep concurrent installers from writing into the
				// same partial file.
				var temporaryCopy = destination + "." + Guid.NewGuid().ToString("N");
				using (var src = new FileStream(
					source, FileMode.Open, FileAccess.Read,
					FileShare.Read))
				using (var dst = new FileStream(
					temporaryCopy, FileMode.CreateNew,
					FileAccess.Write, FileShare.None))
				{
					src.CopyTo(dst);
				}

				// Publish the hash-named helper only after its bytes
				// match that name.
				if (!string.Equals(
					ProtectedPath(temporaryCopy),
					destination,
					StringComparison.OrdinalIgnoreCase))
				{
					File.Delete(temporaryCopy);
					throw new IOException(
						"Файл помощника изменился во время установки.");
				}
				try
				{
					File.Move(temporaryCopy, destination);
				}
				catch (IOException) when (File.Exists(destination))
				{
					// A concurrent installer already published the same
					// content-addressed file, so keep the existing one.
					File.Delete(temporaryCopy);
				}
			}
			// This also covers a destination that already existed before this call.
			if (!string.Equals(ProtectedPath(destination), destination,
				StringComparison.OrdinalIgnoreCase))
			{
				throw new IOException("Контрольная сумма установленного помощника не совпала.");
			}

			// Schedule.Service is used via late binding, so no Task
			// Scheduler interop assembly is needed.
			dynamic scheduler = Scheduler();

			// TASK_CREATE_OR_UPDATE = 6.
			dynamic definition = scheduler.NewTask(0);
			definition.RegistrationInfo.Description = "Сетевой помощник VM Monitor. Завершается при закрытии приложения.";
			definition.Principal.UserId = "SYSTEM";
			definition.Principal.LogonType = 5; // TASK_LOGON_SERVICE_ACCOUNT
			definition.Settings.AllowDemandStart = true;
			definition.Settings.DisallowStartIfOnBatteries = false;
			definition.Settings.StopIfGoingOnBatteries = false;
			// A zero duration means the task has no run-time limit.
			definition.Settings.ExecutionTimeLimit = "PT0S";
			definition.Settings.MultipleInstances = 2; // IgnoreNew
			var action = definition.Actions.Create(0); // TASK_ACTION_EXEC
			action.Path = destination;
			action.WorkingDirectory = Path.GetDirectoryName(destination);
			action.Arguments = "--run " + edition + " " + sid;
			// Flag 6 creates or updates the task. Appending sid makes the task's access descriptor
			// include that account.
			dynamic registered = scheduler.GetFolder("\\").RegisterTaskDefinition(
				Channel(edition, sid), definition, 6,
				"SYSTEM", null, 5, // TASK_LOGON_SERVICE_ACCOUNT
				"O:BAG:BAD:P(A;;FA;;;SY)(A;;FA;;;BA)(A;;GRGX;;;" + sid + ")");
			// The task starts right away as well as being registered.
			registered.Run(null);
		}
	}
}
