/*
 * Shared helpers for modules that collect machine information into a destination. They read
 * registry keys through a platform-neutral RegKey wrapper, list, hash and copy files, run external
 * commands, and convert between installer codes and braced GUIDs. Registry keys open only on
 * Windows; on other platforms the Try methods return false. Output goes through an
 * IDestinationMetadata writer, and each helper balances its own start and end calls, so a caller
 * opens the enclosing object or array and the helper fills it. Most read failures become "error"
 * or "(Access Denied)" entries instead of exceptions, so one unreadable item does not stop the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

using Microsoft.Win32;

namespace ClientInformationTool.Modules
{
	internal abstract partial class BaseModule: IModule
	{
		public abstract string Name { get; }

		/// <summary>
		/// Index permutation used by both conversion methods: output position i takes the input
		/// character at index i. It reverses the first 8 characters, reverses each of the next two
		/// groups of 4, then swaps each adjacent pair in the last 16. Applying it twice gives back
		/// the original order.
		/// </summary>
		private static readonly int[] GUIDInstallerCodeMapping = [ 7, 6, 5, 4, 3, 2, 1, 0, 11, 10, 9, 8, 15, 14, 13, 12, 17, 16, 19, 18, 21, 20, 23, 22, 25, 24, 27, 26, 29, 28, 31, 30, ];

		/// <summary>
		/// Each module writes its own output to the destination, as BrowserModule does with a
		/// single metadata file.
		/// </summary>
		public abstract void Build(IDestination destination);

#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegKey' is unsupported on: 'ios', 'maccatalyst', 'tvos'
		/// <summary>
		/// On non-Windows hosts this returns false with a null key and never touches the registry.
		/// The two sibling methods below behave the same way and differ only in the hive they open.
		/// </summary>
		protected bool TryGetClassesRegistry(string path, out RegKey key)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return Win32RegKey.TryOpen(RegistryHive.ClassesRoot, path, out key);
			}

			key = null;
			return false;
		}

		protected bool TryGetUserRegistry(string path, out RegKey key)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return Win32RegKey.TryOpen(RegistryHive.CurrentUser, path, out key);
			}

			key = null;
			return false;
		}

		protected bool TryGetSystemRegistry(string path, out RegKey key)
		{
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				return Win32RegKey.TryOpen(RegistryHive.LocalMachine, path, out key);
			}

			key = null;
			return false;
		}

		/// <summary>
		/// Writes the key's values into whichever object the caller has already opened, and the key
		/// must not be null. With dumpChildren, each subkey becomes a nested object named after the
		/// last segment of its registry path, and the recursion has no depth limit.
		/// </summary>
		protected void DumpRegistry(IDestinationMetadata writer, RegKey key, bool dumpChildren = false)
		{
			if (!String.IsNullOrEmpty(key.Value))
			{
				// The unnamed default value gets a fixed label. EnumerateValues skips empty names,
				// so it is not written a second time.
				writer.WriteValue("(default)", key.Value);
			}

			foreach (var v in key.EnumerateValues())
			{
				// Values are written through ToString, so numbers and strings alike become text.
				writer.WriteValue(v.Item1, v.Item2.ToString());
			}

			if (dumpChildren)
			{
				foreach (var k in key.EnumerateSubKeys())
				{
					writer.WriteStartObject(Path.GetFileName(k.Name));
					DumpRegistry(writer, k, dumpChildren);
					writer.WriteEndObject();
				}
			}
		}
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegKey' is unsupported on: 'ios', 'maccatalyst', 'tvos'

		/// <summary>
		/// Writes an array named after the source's full path that lists file paths relative to it,
		/// and a missing source writes nothing. For example, source C:\data with file
		/// C:\data\logs\a.txt yields "logs\a.txt", because the slice drops the directory path plus
		/// one separator.
		/// </summary>
		protected void DumpFiles(IDestinationMetadata writer, DirectoryInfo source, bool dumpSubDirectories = false)
		{
			if (source.Exists)
			{
				writer.WriteStartArray(source.FullName);
				try
				{
					foreach (var e in source.EnumerateFiles())
					{
						writer.WriteArrayValue(e.FullName.AsSpan().Slice(source.FullName.Length + 1));
					}

					if (dumpSubDirectories)
					{
						foreach (var e in source.EnumerateDirectories())
						{
							// The offset stays the one for the top directory, so nested entries
							// keep their subfolder prefix.
							DumpSubFiles(writer, e, source.FullName.Length + 1);
						}
					}
				}
				catch (UnauthorizedAccessException)
				{
					// A failure at the top level ends the listing, but the entry is still added
					// and the array is still closed below, which keeps the writer balanced.
					writer.WriteArrayValue($"{source.FullName} (Access Denied)");
				}
				catch (Exception ex)
				{
					writer.WriteArrayValue($"{source.FullName} (Error: {ex.Message})");
				}
				writer.WriteEndArray();
			}
		}

		/// <summary>
		/// Recursive worker for DumpFiles. Each directory has its own try, so a denied subfolder
		/// adds one error entry and its siblings are still listed.
		/// </summary>
		private void DumpSubFiles(IDestinationMetadata writer, DirectoryInfo source, int offset)
		{
			try
			{
				foreach (var e in source.EnumerateFiles())
				{
					writer.WriteArrayValue(e.FullName.AsSpan().Slice(offset));
				}

				foreach (var e in source.EnumerateDirectories())
				{
					DumpSubFiles(writer, e, offset);
				}
			}
			catch (UnauthorizedAccessException)
			{
				writer.WriteArrayValue($"{source.FullName.AsSpan().Slice(offset)} (Access Denied)");
			}
			catch (Exception ex)
			{
				writer.WriteArrayValue($"{source.FullName.AsSpan().Slice(offset)} (Error: {ex.Message})");
			}
		}

		/// <summary>
		/// Writes one object for the file, keyed by its full path when fullPath is set and by its
		/// name otherwise.
		/// </summary>
		protected void DumpFileVersion(IDestinationMetadata writer, FileInfo file, bool fullPath)
		{
			// One hash object and one 80 KB read buffer serve every file handled by this call. The
			// 128-character buffer holds the 64-byte SHA-512 digest as two hex digits per byte.
			using var sha512 = SHA512.Create();
			Span<char> hashBuffer = stackalloc char[128];

			writer.WriteStartObject(fullPath ? file.FullName : file.Name);
			DumpFileVersion(writer, file, sha512, new byte[81920], hashBuffer);
			writer.WriteEndObject();
		}

		/// <summary>
		/// Writes one object for the folder, keyed by its full path when fullPath is set and by its
		/// name otherwise; a missing folder gives an empty object.
		/// </summary>
		protected void DumpFileVersions(IDestinationMetadata writer, DirectoryInfo source, bool dumpSubDirectories, bool fullPath)
		{
			using var sha512 = SHA512.Create();
			Span<char> hashBuffer = stackalloc char[128];

			writer.WriteStartObject(fullPath ? source.FullName : source.Name);
			DumpFileVersions(writer, source, dumpSubDirectories, sha512, new byte[81920], hashBuffer);
			writer.WriteEndObject();
		}

		/// <summary>
		/// Recursive worker: each file and subdirectory becomes an object keyed by its plain name,
		/// so the output mirrors the folder tree. Nested calls catch their own errors, so an
		/// enumeration failure here lands as an error value in the current object.
		/// </summary>
		private void DumpFileVersions(IDestinationMetadata writer, DirectoryInfo source, bool dumpSubDirectories, SHA512 sha512, byte[] fileBuffer, Span<char> hashBuffer)
		{
			try
			{
				if (source.Exists)
				{
					foreach (var e in source.EnumerateFiles())
					{
						writer.WriteStartObject(e.Name);
						DumpFileVersion(writer, e, sha512, fileBuffer, hashBuffer);
						writer.WriteEndObject();
					}
					if (dumpSubDirectories)
					{
						foreach (var e in source.EnumerateDirectories())
						{
							writer.WriteStartObject(e.Name);
							DumpFileVersions(writer, e, dumpSubDirectories, sha512, fileBuffer, hashBuffer);
							writer.WriteEndObject();
						}
					}
				}
			}
			catch (UnauthorizedAccessException)
			{
				writer.WriteValue("error", "Access Denied");
			}
			catch (Exception ex)
			{
				writer.WriteValue("error", ex.Message);
			}
		}

		/// <summary>
		/// For an existing file, writes version, description, size and the SHA-512 hex digest; a
		/// missing file leaves the object empty. A failure, even one partway through after some
		/// values are written, adds an error value to the same object.
		/// </summary>
		private void DumpFileVersion(IDestinationMetadata writer, FileInfo file, SHA512 sha512, byte[] fileBuffer, Span<char> hashBuffer)
		{
			try
			{
				if (file.Exists)
				{
					var version = FileVersionInfo.GetVersionInfo(file.FullName);
					if (!String.IsNullOrWhiteSpace(version.FileVersion))
					{
						writer.WriteValue("version", version.FileVersion);
					}
					if (!String.IsNullOrWhiteSpace(version.FileDescription))
					{
						writer.WriteValue("description", version.FileDescription);
					}
					writer.WriteValue("size", file.Length);

					// Resets the shared hash so state from the previous file does not carry into
					// this digest.
					sha512.Initialize();
					{
						int bytes;
						using var stream = file.OpenRead();
						do
						{
							// Reads until the stream returns 0. That last TransformBlock call gets
							// 0 bytes and adds nothing.
							bytes = stream.Read(fileBuffer);

							_ = sha512.TransformBlock(fileBuffer, 0, bytes, outputBuffer: null, 0);
						}
						while (bytes > 0);
					}
					// A zero-length final block completes the digest, and Hash can only be read
					// after this call.
					_ = sha512.TransformFinalBlock(fileBuffer, 0, 0);

					for (var i = 0; i < sha512.Hash!.Length; i++)
					{
						// Byte i fills characters 2i and 2i+1 in lowercase hex, so 0x0A becomes
						// "0a". The 64 bytes fill the 128-character buffer exactly.
						_ = sha512.Hash[i].TryFormat(hashBuffer.Slice(i * 2), out _, "x2");
					}
					writer.WriteValue("sha512", hashBuffer);

					// Lets subclasses add values for each file inside the same object, after the
					// standard values have been written.
					DumpFileVersion(writer, file, version, sha512.Hash);
				}
			}
			catch (UnauthorizedAccessException)
			{
				writer.WriteValue("error", "Access Denied");
			}
			catch (Exception ex)
			{
				writer.WriteValue("error", ex.Message);
			}
		}

		/// <summary>
		/// Does nothing by default. Overrides can write extra values into the file's open object
		/// using its version info and digest.
		/// </summary>
		protected virtual void DumpFileVersion(IDestinationMetadata writer, FileInfo file, FileVersionInfo version, ReadOnlySpan<byte> hash)
		{
		}

		/// <summary>
		/// Mirrors the source tree into destination content under basePath, with one entry per
		/// file. A file that cannot be read keeps its entry, and that entry holds or ends with an
		/// error message. A directory that cannot be enumerated gets an _unreadable_.txt note in
		/// its base path instead.
		/// </summary>
		protected void CopyFiles(IDestination destination, string basePath, DirectoryInfo source, bool dumpSubDirectories = false)
		{
			try
			{
				if (source.Exists)
				{
					foreach (var e in source.EnumerateFiles())
					{
						var destinationFilename = Path.Combine(basePath, e.Name);
						// The destination entry is created before the source is opened, so a read
						// failure still leaves a named entry to hold the message.
						using var destinationStream = destination.CreateContent(destinationFilename);
						try
						{
							using var sourceStream = e.OpenRead();
							sourceStream.CopyTo(destinationStream);
						}
						catch (Exception ex)
						{
							destinationStream.Write(Encoding.UTF8.GetBytes($"File could not be read: {ex.Message}"));
						}
					}

					if (dumpSubDirectories)
					{
						foreach (var e in source.EnumerateDirectories())
						{
							CopyFiles(destination, Path.Combine(basePath, e.Name), e, dumpSubDirectories);
						}
					}
				}
			}
			catch (Exception ex)
			{
				var destinationFilename = Path.Combine(basePath, "_unreadable_.txt");
				using var destinationStream = destination.CreateContent(destinationFilename);
				destinationStream.Write(Encoding.UTF8.GetBytes($"Directory could not be read: {ex.Message}"));
			}
		}

		/// <summary>
		/// Runs binary with arguments, with no window and without the shell, and returns the exit
		/// code and captured output. True means the process ran to exit. False means starting or
		/// waiting threw; stderr then ends with the exception message, and statusCode is -1 if no
		/// exit code can be read.
		/// </summary>
		protected bool TryExecute(string binary, string arguments, out int statusCode, out string stdout, out string stderr)
		{
			var startInfo = new ProcessStartInfo(binary, arguments)
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				CreateNoWindow = true,
				UseShellExecute = false,
			};
			using var process = new Process() { StartInfo = startInfo };

			var output = new StringBuilder();
			var error = new StringBuilder();
			try
			{
				// Both streams are read asynchronously through events, so a child that fills one
				// pipe cannot stall while this waits on the other.
				process.OutputDataReceived += (_, e) => output.AppendLine(e.Data);
				process.ErrorDataReceived += (_, e) => error.AppendLine(e.Data);
				_ = process.Start();
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				// There is no timeout, so a command that never exits blocks the caller.
				process.WaitForExit();

				statusCode = process.ExitCode;
				stdout = output.ToString();
				stderr = error.ToString();

				return true;
			}
			catch (Exception ex)
			{
				_ = error.AppendLine();
				_ = error.AppendLine($"Exception: {ex.Message}");

				try
				{
					// ExitCode throws InvalidOperationException when the process never started or
					// has not exited, which is why the fallback exists.
					statusCode = process.ExitCode;
				}
				catch (InvalidOperationException)
				{
					statusCode = -1;
				}
				stdout = output.ToString();
				stderr = error.ToString();

				return false;
			}
		}

		/// <summary>
		/// Accepts exactly 32 characters and does not check that they are hex. The output has 38
		/// characters: braces, the 32 reordered characters, and dashes before input positions 8,
		/// 12, 16 and 20. For example, input starting ABCDEFGH gives a GUID starting {HGFEDCBA-.
		/// </summary>
		protected bool TryConvertInstallerCodeToGUID(ReadOnlySpan<char> installerCode, out string guid)
		{
			if (installerCode.Length == 32)
			{
				Span<char> result = stackalloc char[38];
				result[0] = '{';
				result[^1] = '}';

				for (int j = 0, k = 1; j < installerCode.Length && k < result.Length; j++, k++)
				{
					if (j is 8 or 12 or 16 or 20)
					{
						// On these steps k advances twice, once here for the dash and once in the
						// loop header, so the following characters land after the dash.
						result[k++] = '-';
					}
					result[k] = installerCode[GUIDInstallerCodeMapping[j]];
				}

				guid = new string(result);

				return true;
			}

			guid = null;
			return false;
		}

		/// <summary>
		/// The inverse of TryConvertInstallerCodeToGUID: accepts only 38-character GUIDs with braces;
		/// anything else returns false with a null installerCode.
		/// </summary>
		protected bool TryConvertGUIDToInstallerCode(ReadOnlySpan<char> guid, out string installerCode)
		{
			if (guid.Length == 38)
			{
				// Braces and dashes are dropped, leaving the 32 hex digits.
				Span<char> digits = stackalloc char[32];
				for (int j = 1, k = 0; j < guid.Length - 1 && k < digits.Length; j++)
				{
					if (guid[j] != '-')
					{
						digits[k++] = guid[j];
					}
				}

				// The mapping table is its own inverse.
				Span<char> result = stackalloc char[32];
				for (int j = 0; j < result.Length; j++)
				{
					result[j] = digits[GUIDInstallerCodeMapping[j]];
				}

				installerCode = new string(result);

				return true;
			}

			installerCode = null;
			return false;
		}

		/// <summary>
		/// Modules see registry keys only through this type. Instances come from the
		/// TryGet…Registry methods, TryGetSubKey or EnumerateSubKeys.
		/// </summary>
		protected abstract class RegKey
		{
			/// <summary>
			/// True when the default value is a non-empty string.
			/// </summary>
			public virtual bool HasValue => !String.IsNullOrEmpty(Value);

			public abstract string Name { get; }

			public abstract string Value { get; }

			public abstract bool TryGetValue<T>(string name, out T value)
				where T: IConvertible;

			public abstract bool TryGetSubKey(string path, out RegKey key);

			public abstract IEnumerable<Tuple<string, IConvertible>> EnumerateValues();

			public abstract IEnumerable<RegKey> EnumerateSubKeys();
		}

		/// <summary>
		/// Windows implementation wrapping an open RegistryKey. Read failures are swallowed and
		/// show up as false results or missing entries.
		/// </summary>
		[SupportedOSPlatform("windows")]
		private class Win32RegKey: RegKey
		{
			private readonly RegistryKey source;
			private string value;

			public override string Name => source.Name;

			/// <summary>
			/// Reads the unnamed default value once and caches it. Environment references stay
			/// unexpanded, and a default value that is not a string yields null.
			/// </summary>
			public override string Value => value ??= source.GetValue(null, String.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;

			private Win32RegKey(RegistryKey source) { this.source = source; }

			public override bool TryGetValue<T>(string name, out T value)
			{
				try
				{
					// Succeeds only when the stored value already has type T. No conversion is
					// attempted, so asking for int on a string value returns false.
					if (source.GetValue(name, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames) is T result)
					{
						value = result;
						return true;
					}
				}
				catch { }

				value = default;
				return false;
			}

			public override bool TryGetSubKey(string path, out RegKey key)
			{
				try
				{
					// OpenSubKey with only a path opens the subkey read-only, and a null result
					// means the subkey does not exist.
					var subKey = this.source.OpenSubKey(path);
					if (subKey is not null)
					{
						key = new Win32RegKey(subKey);
						return true;
					}
				}
				catch { }
				key = null;
				return false;
			}

			/// <summary>
			/// Returns a materialized list of named values. The default value is left out, and so
			/// are values whose type does not implement IConvertible, such as string or byte
			/// arrays.
			/// </summary>
			public override IEnumerable<Tuple<string, IConvertible>> EnumerateValues()
			{
				var names = this.source.GetValueNames();

				var result = new List<Tuple<string, IConvertible>>(names.Length);
				foreach (var name in names)
				{
					if (!String.IsNullOrEmpty(name) && TryGetValue(name, out IConvertible value))
					{
						result.Add(new Tuple<string, IConvertible>(name, value));
					}
				}

				return result;
			}

			public override IEnumerable<RegKey> EnumerateSubKeys()
			{
				// Subkeys that cannot be opened are left out without any error.
				var names = this.source.GetSubKeyNames();

				var result = new List<RegKey>(names.Length);
				foreach (var name in names)
				{
					if (TryGetSubKey(name, out var key))
					{
						result.Add(key);
					}
				}

				return result;
			}

			public static bool TryOpen(RegistryHive hive, string path, out RegKey key)
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'RegistryKey' is unsupported on: 'ios', 'maccatalyst', 'tvos'
					try
					{
						// Uses the 64-bit registry view, so on 64-bit Windows a 32-bit process
						// still sees the native keys rather than the redirected ones.
						var rootKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
						var subKey = rootKey.OpenSubKey(path);
						if (subKey is not null)
						{
							key = new Win32RegKey(subKey);

							return true;
						}
					}
					catch { }
#pragma warning restore CA1416 // This call site is reachable on all platforms. 'RegistryKey' is unsupported on: 'ios', 'maccatalyst', 'tvos'
				}

				key = null;
				return false;
			}
		}
	}
}
