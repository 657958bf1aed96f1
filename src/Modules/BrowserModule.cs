/*
 * Collects browser settings into one browser.json metadata file, with one object each for Internet
 * Explorer, Chrome, Edge and Firefox in that order. Each browser object has named sections:
 * binaries, with the version, size and SHA-512 of executables found in the program folders;
 * registry dumps of policy, zone or native messaging keys from the current user and local machine
 * hives; and extension folders. All reads go through the BaseModule helpers, so a missing file or
 * key leaves its section empty and read errors become entries in the output. Every
 * WriteStartObject here is paired with a WriteEndObject, keeping the JSON nesting balanced.
 */
using System;
using System.IO;

namespace ClientInformationTool.Modules
{
	internal class BrowserModule: BaseModule
	{
		public override string Name => "Browser Settings";

		public override void Build(IDestination destination)
		{
			// The writer is disposed when Build returns, after the root object has been closed.
			using var writer = destination.CreateMetadata("browser.json");
			writer.WriteStartObject();

			BuildInternetExplorer(writer);
			BuildChrome(writer);
			BuildEdge(writer);
			BuildFirefox(writer);

			writer.WriteEndObject();
		}

		/// <summary>
		/// The Internet Explorer object has five sections: binaries, zones, helper objects,
		/// toolbars and extensions.
		/// </summary>
		private void BuildInternetExplorer(IDestinationMetadata writer)
		{
			writer.WriteStartObject("internetexplorer");

			writer.WriteStartObject("binaries");
			{
				// Each binary's object is keyed by its full path, so the Program Files and Program
				// Files (x86) copies stay separate entries. The second folder is checked only on a
				// 64-bit OS.
				var path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Internet Explorer\iexplore.exe"));
				if (path.Exists)
				{
					DumpFileVersion(writer, path, fullPath: true);
				}

				if (Environment.Is64BitOperatingSystem)
				{
					path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Internet Explorer\iexplore.exe"));
					if (path.Exists)
					{
						DumpFileVersion(writer, path, fullPath: true);
					}
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("zones");
			{
				// Each hive gets its own child object keyed by a path with an HKCU or HKLM prefix,
				// so the same relative key from both hives sits side by side with its whole
				// subtree.
				if (TryGetUserRegistry(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap", out var key))
				{
					writer.WriteStartObject(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
				if (TryGetUserRegistry(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones", out key))
				{
					writer.WriteStartObject(@"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}

				// The machine-wide zone keys follow the per-user ones under their own HKLM labels.
				if (TryGetSystemRegistry(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Microsoft\Windows\CurrentVersion\Internet Settings\ZoneMap");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
				if (TryGetSystemRegistry(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Microsoft\Windows\CurrentVersion\Internet Settings\Zones");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("helperobjects");
			{
				// Unlike zones, only the machine hive is read here, and its values go straight
				// into the section without a path-named wrapper.
				if (TryGetSystemRegistry(@"Software\Microsoft\Windows\CurrentVersion\explorer\Browser Helper Objects", out var key))
				{
					DumpRegistry(writer, key, dumpChildren: true);
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("toolbars");
			{
				// Same pattern as helper objects: machine hive only, dumped directly into the
				// section.
				if (TryGetSystemRegistry(@"Software\Microsoft\Internet Explorer\Toolbar", out var key))
				{
					DumpRegistry(writer, key, dumpChildren: true);
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("extensions");
			{
				// Same pattern again for extensions: machine hive only, with no wrapper object.
				if (TryGetSystemRegistry(@"Software\Microsoft\Internet Explorer\Extensions", out var key))
				{
					DumpRegistry(writer, key, dumpChildren: true);
				}
			}
			writer.WriteEndObject();

			writer.WriteEndObject();
		}

		private void BuildChrome(IDestinationMetadata writer)
		{
			writer.WriteStartObject("chrome");

			writer.WriteStartObject("binaries");
			{
				var path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"));
				if (path.Exists)
				{
					DumpFileVersion(writer, path, fullPath: true);
				}

				if (Environment.Is64BitOperatingSystem)
				{
					path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"));
					if (path.Exists)
					{
						DumpFileVersion(writer, path, fullPath: true);
					}
				}

				// Chrome also checks a per-user install under local application data, which gives
				// up to three binary entries.
				path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe"));
				if (path.Exists)
				{
					DumpFileVersion(writer, path, fullPath: true);
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("policies");
			{
				// Both hives are dumped under their own labels, and nothing merges them.
				if (TryGetUserRegistry(@"Software\Policies\Google", out var key))
				{
					writer.WriteStartObject(@"HKCU\Software\Policies\Google");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
				if (TryGetSystemRegistry(@"Software\Policies\Google", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Policies\Google");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("nativemessaginghosts");
			{
				// Native messaging hosts are read from both hives in the same way as policies.
				if (TryGetUserRegistry(@"Software\Google\Chrome\NativeMessagingHosts", out var key))
				{
					writer.WriteStartObject(@"HKCU\Software\Google\Chrome\NativeMessagingHosts");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}

				if (TryGetSystemRegistry(@"Software\Google\Chrome\NativeMessagingHosts", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Google\Chrome\NativeMessagingHosts");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("extensions");
			{
				// Only the Default profile's extension folder is read.
				var path = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\User Data\Default\Extensions"));
				if (path.Exists)
				{
					foreach (var directory in path.EnumerateDirectories())
					{
						// Each extension folder becomes an object keyed by its folder name, since
						// fullPath is false. It holds its subfolders and every file's version and
						// hash, recursively.
						DumpFileVersions(writer, directory, dumpSubDirectories: true, false);
					}
				}
			}
			writer.WriteEndObject();

			writer.WriteEndObject();
		}

		private void BuildEdge(IDestinationMetadata writer)
		{
			writer.WriteStartObject("edge");

			writer.WriteStartObject("binaries");
			{
				// Edge checks only the two program folders, with no per-user install location.
				var path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"));
				if (path.Exists)
				{
					DumpFileVersion(writer, path, fullPath: true);
				}

				if (Environment.Is64BitOperatingSystem)
				{
					path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"));
					if (path.Exists)
					{
						DumpFileVersion(writer, path, fullPath: true);
					}
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("policies");
			{
				if (TryGetUserRegistry(@"Software\Policies\Microsoft\Edge", out var key))
				{
					writer.WriteStartObject(@"HKCU\Software\Policies\Microsoft\Edge");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
				if (TryGetSystemRegistry(@"Software\Policies\Microsoft\Edge", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Policies\Microsoft\Edge");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("nativemessaginghosts");
			{
				if (TryGetUserRegistry(@"Software\Microsoft\Edge\NativeMessagingHosts", out var key))
				{
					writer.WriteStartObject(@"HKCU\Software\Microsoft\Edge\NativeMessagingHosts");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}

				if (TryGetSystemRegistry(@"Software\Microsoft\Edge\NativeMessagingHosts", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Microsoft\Edge\NativeMessagingHosts");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("extensions");
			{
				// Same layout as Chrome's extensions, covering only the Default profile.
				var path = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\Edge\User Data\Default\Extensions"));
				if (path.Exists)
				{
					foreach (var directory in path.EnumerateDirectories())
					{
						DumpFileVersions(writer, directory, dumpSubDirectories: true, false);
					}
				}
			}
			writer.WriteEndObject();

			writer.WriteEndObject();
		}

		private void BuildFirefox(IDestinationMetadata writer)
		{
			writer.WriteStartObject("firefox");

			writer.WriteStartObject("binaries");
			{
				var path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Mozilla Firefox\firefox.exe"));
				if (path.Exists)
				{
					DumpFileVersion(writer, path, fullPath: true);
				}

				if (Environment.Is64BitOperatingSystem)
				{
					path = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Mozilla Firefox\firefox.exe"));
					if (path.Exists)
					{
						DumpFileVersion(writer, path, fullPath: true);
					}
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("nativemessaginghosts");
			{
				// Firefox has no policies section; only its native messaging hosts are read, from
				// both hives.
				if (TryGetUserRegistry(@"Software\Mozilla\NativeMessagingHosts", out var key))
				{
					writer.WriteStartObject(@"HKCU\Software\Mozilla\NativeMessagingHosts");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}

				if (TryGetSystemRegistry(@"Software\Mozilla\NativeMessagingHosts", out key))
				{
					writer.WriteStartObject(@"HKLM\Software\Mozilla\NativeMessagingHosts");
					DumpRegistry(writer, key, dumpChildren: true);
					writer.WriteEndObject();
				}
			}
			writer.WriteEndObject();

			writer.WriteStartObject("extensions");
			{
				// Firefox profiles are found under roaming application data, unlike the Chromium
				// browsers' local data.
				var path = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox\Profiles"));
				if (path.Exists)
				{
					foreach (var directory in path.EnumerateDirectories())
					{
						var extensionsPath = new DirectoryInfo(Path.Combine(directory.FullName, "extensions"));
						if (extensionsPath.Exists)
						{
							// Each profile that has an extensions folder gets an object named
							// after the profile folder, and profiles without one are skipped.
							writer.WriteStartObject(directory.Name);
							foreach (var file in extensionsPath.EnumerateFiles())
							{
								// Only files directly inside the extensions folder are recorded,
								// each keyed by its name, and subfolders are not entered.
								DumpFileVersion(writer, file, false);
							}
							writer.WriteEndObject();
						}
					}
				}
			}
			writer.WriteEndObject();

			writer.WriteEndObject();
		}
	}
}
