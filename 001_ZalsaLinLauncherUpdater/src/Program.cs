using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZalsaLin.Launcher.Updater
{
	internal static class Program
	{
		// Top-level Einträge des InstallDir, die niemals vom Update ueberschrieben werden.
		private static readonly string[] ProtectedTopLevelEntries =
		{
			"client",
			"updater",
			"credential.dat",
			"logs",
			"launcher_config.json",
		};

		// Exit-Codes:
		//   0 = Update-Lauf beendet (angewendet oder abgebrochen), Launcher neu gestartet
		//   1 = Ungueltige Argumente oder unerwarteter Fehler
		private static async Task<int> Main(string[] args)
		{
			// Argumente vor dem Try-Block extrahieren, damit sie auch im Fehlerfall fuer den Relaunch verfuegbar sind.
			string[]? earlyArgs = args.Length >= 3 ? args : null;
			// Kept outside the try so the catch can still relaunch when at least three arguments
			// were given.
			string? launcherExePath = earlyArgs != null ? earlyArgs[2] : null;
			try
			{
				// Argumente: installDir, zipPath, launcherExePath, [waitPid], expectedSha256, expectedSize
				if (args.Length < 6)
				{
					// Too few arguments exits without a relaunch.
					return 1;
				}

				string installDir = args[0];
				string zipPath = args[1];
				string launcherExePath2 = args[2];
				string expectedSha256 = args[4];
				if (!long.TryParse(args[5], out long expectedSize))
				{
					RelaunchQuietly(launcherExePath2);
					return 1;
				}

				// Auf Ende des Launcher-Prozesses warten, damit Dateien nicht mehr gesperrt sind.
				if (int.TryParse(args[3], out int waitPid))
				{
					await WaitForProcessExitAsync(waitPid);
				}

				// Kurze Karenzzeit, damit Datei-Handles aller Kind-Prozesse sicher freigegeben sind.
				await Task.Delay(TimeSpan.FromMilliseconds(500));

				bool zipValid = VerifyZip(zipPath, expectedSize, expectedSha256);
				if (zipValid)
				{
					bool applied = ApplyUpdate(zipPath, installDir);
					if (applied)
					{
						Console.WriteLine("Update angewendet.");
					}
					else
					{
						Console.WriteLine("Update abgebrochen.");
					}
				}
				else
				{
					Console.WriteLine("Update abgebrochen.");
				}

				// The archive is removed whether or not the update was applied.
				DeleteQuietly(zipPath);
				RelaunchQuietly(launcherExePath2);
				return 0;
			}
			catch
			{
				// Auch im Fehlerfall: Launcher neu starten, damit die Zielgruppe nicht festsitzt.
				if (launcherExePath != null)
				{
					RelaunchQuietly(launcherExePath);
				}
				return 1;
			}
		}

		private static async Task WaitForProcessExitAsync(int processId)
		{
			try
			{
				Process process = Process.GetProcessById(processId);
				// Waits at most 20 seconds, polling every 250 ms, then proceeds even if the
				// process still runs.
				DateTime deadline = DateTime.UtcNow.AddSeconds(20);
				while (!process.HasExited && DateTime.UtcNow < deadline)
				{
					await Task.Delay(TimeSpan.FromMilliseconds(250));
				}
			}
			catch (ArgumentException)
			{
				// Prozess bereits beendet.
			}
			catch
			{
				// Kein harter Fehler - wir versuchen trotzdem weiterzumachen.
			}
		}

		private static bool VerifyZip(string zipPath, long expectedSize, string expectedSha256)
		{
			try
			{
				FileInfo info = new FileInfo(zipPath);
				if (!info.Exists)
				{
					return false;
				}

				// The cheap size check runs first, so a wrong-sized file is never hashed.
				if (info.Length != expectedSize)
				{
					return false;
				}

				using FileStream stream = File.OpenRead(zipPath);
				byte[] hash = SHA256.HashData(stream);
				string hex = Convert.ToHexString(hash);
				// ToHexString yields uppercase, so the expected hash may be given in either case.
				return string.Equals(hex, expectedSha256, StringComparison.OrdinalIgnoreCase);
			}
			catch
			{
				return false;
			}
		}

		private static bool ApplyUpdate(string zipPath, string installDir)
		{
			try
			{
				string installFull = Path.GetFullPath(installDir)!;
				string installRoot = installFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

				using ZipArchive archive = ZipFile.OpenRead(zipPath);

				// Zielpfade vorhalten, um bei ungueltigen Eintraegen die Operation komplett abzubrechen.
				List<(ZipArchiveEntry entry, string destination)> safeEntries = new List<(ZipArchiveEntry, string)>();
				// Every entry is resolved before anything is written, so one entry outside the
				// install directory aborts with nothing extracted.
				foreach (ZipArchiveEntry entry in archive.Entries)
				{
					string destination = Path.GetFullPath(Path.Combine(installFull, entry.FullName));
					// The root carries a trailing separator so a sibling such as "app2" never
					// passes as inside "app"; the exact-equality branch admits only an entry
					// resolving to the install directory itself. Comparison is case-sensitive.
					if (!destination.StartsWith(installRoot, StringComparison.Ordinal) && !string.Equals(destination, installFull, StringComparison.Ordinal))
					{
						return false;
					}
					safeEntries.Add((entry, destination));
				}

				foreach ((ZipArchiveEntry entry, string destination) in safeEntries)
				{
					// Only the first path segment is matched, case-insensitively, after turning
					// backslashes into slashes: "Client\x.dll" and "/logs/a.txt" are both skipped.
					if (IsProtectedTopLevelEntry(entry.FullName))
					{
						continue;
					}

					// An empty Name marks a directory entry, whose full name ends in a slash.
					if (string.IsNullOrEmpty(entry.Name))
					{
						Directory.CreateDirectory(destination);
						continue;
					}

					string? parent = Path.GetDirectoryName(destination);
					if (!string.IsNullOrEmpty(parent))
					{
						Directory.CreateDirectory(parent!);
					}

					entry.ExtractToFile(destination, true);
				}

				return true;
			}
			catch
			{
				return false;
			}
		}

		private static bool IsProtectedTopLevelEntry(string entryFullName)
		{
			string normalized = entryFullName.Replace('\\', '/').TrimStart('/');
			string top = normalized.Split('/', 2)[0];
			foreach (string protectedName in ProtectedTopLevelEntries)
			{
				if (string.Equals(top, protectedName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private static void RelaunchQuietly(string launcherExePath)
		{
			try
			{
				if (File.Exists(launcherExePath))
				{
					Process.Start(new ProcessStartInfo
					{
						FileName = launcherExePath,
						UseShellExecute = true,
					});
				}
			}
			catch
			{
				// Bester Effort. Der User kann den Launcher ggf. manuell neu starten.
			}
		}

		private static void DeleteQuietly(string path)
		{
			try
			{
				if (File.Exists(path))
				{
					File.Delete(path);
				}
			}
			catch
			{
					// Best effort: Temp-Datei darf leaken.
			}
		}
	}
}
