/*
 * Writes folioclient.json with Evnerix registry keys, version data for the binaries under both
 * Program Files folders, and two print-related DLLs from the System folder, then copies a client
 * log folder into the package. The DumpFileVersion override appends every "EvnerixFolioCX*.exe" it
 * is handed to the list passed into the constructor, so the caller's list grows as a side effect
 * of Build. The metadata writer is closed before CopyLogs runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ClientInformationTool.Modules
{
    class FolioClientModule : BaseModule
    {
        /// <summary>
        /// This holds the caller's list itself. Entries are appended during Build and never removed
        /// or checked for duplicates, so a file handed over twice is added twice.
        /// </summary>
        private List<(FileInfo, FileVersionInfo)> cx;

        public FolioClientModule(List<(FileInfo, FileVersionInfo)> binaries)
        {
            cx = binaries;
        }

        public override string Name { get { return "Evnerix Folio Client Settings & Logs"; } }

        public override void Build(IDestination destination)
        {
            using (var writer = destination.CreateMetadata("folioclient.json"))
            {
                writer.WriteStartObject();

                BuildRegistry(writer);
                BuildBinaries(writer);
                BuildPrinters(writer);

                writer.WriteEndObject();
            }

            // This runs after the using block, so folioclient.json is complete and closed before
            // any log file is copied.
            CopyLogs(destination);
        }

        /// <summary>
        /// Unlike the Evnerix module, this does not read HKLM Software\Evnerix. It adds the HKCU
        /// "VB and VBA Program Settings" key, and each key is written only if it exists.
        /// </summary>
        private void BuildRegistry(IDestinationMetadata writer)
        {
            writer.WriteStartObject("registry");

            if (TryGetUserRegistry(@"Software\Evnerix", out var regUser))
            {
                writer.WriteStartObject(@"HKCU\Software\Evnerix");
                DumpRegistry(writer, regUser, true);
                writer.WriteEndObject();
            }

            if (TryGetUserRegistry(@"Software\Policies\Evnerix", out regUser))
            {
                writer.WriteStartObject(@"HKCU\Software\Policies\Evnerix");
                DumpRegistry(writer, regUser, true);
                writer.WriteEndObject();
            }

            if (TryGetSystemRegistry(@"Software\Policies\Evnerix", out var regSystem))
            {
                writer.WriteStartObject(@"HKLM\Software\Policies\Evnerix");
                DumpRegistry(writer, regSystem, true);
                writer.WriteEndObject();
            }

            if (TryGetUserRegistry(@"Software\VB and VBA Program Settings", out regUser))
            {
                writer.WriteStartObject(@"HKCU\Software\VB and VBA Program Settings");
                DumpRegistry(writer, regUser, true);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        private void BuildBinaries(IDestinationMetadata writer)
        {
            writer.WriteStartObject(@"binaries");

            var di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Evnerix"));
            // Unlike the Evnerix module, this call runs without checking that the directory exists
            // or that the system is 64-bit.
            DumpFileVersions(writer, di, true, true);

            // Both calls write into the same "binaries" object.
            di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Evnerix"));
            DumpFileVersions(writer, di, true, true);

            writer.WriteEndObject();
        }

        private void BuildPrinters(IDestinationMetadata writer)
        {
            writer.WriteStartObject(@"printers");

            // Each DLL is looked up only in the System folder, and a missing one leaves no entry.
            var fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "fscprintimportconfig.dll"));

            if (fi.Exists)
            {
                DumpFileVersion(writer, fi, true);
            }

            fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "fscprintimportmonitor.dll"));

            if (fi.Exists)
            {
                DumpFileVersion(writer, fi, true);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Overriding this hook records every "EvnerixFolioCX*.exe" that is seen; the comparisons
        /// are case-sensitive, so "evnerixfoliocx.exe" is skipped.
        /// </summary>
        protected override void DumpFileVersion(IDestinationMetadata writer, FileInfo file, FileVersionInfo version, ReadOnlySpan<byte> hash)
        {
            // Only the file name is tested, so a matching executable is recorded wherever it sits,
            // for example "EvnerixFolioCX24.exe". The writer and hash are not used, and the base
            // implementation is not called.
            if (file.Name.StartsWith("EvnerixFolioCX") && file.Name.EndsWith(".exe"))
            {
                cx.Add((file, version));
            }
        }

        private void CopyLogs(IDestination destination)
        {
            // Evnerix\Logs takes priority: fsc.client\log is copied only when the first folder is
            // absent. Both go to the same "clientlogs" target, so at most one of them is copied.
            var di = new DirectoryInfo(Path.Combine(Path.GetTempPath(), @"Evnerix\Logs"));

            if (di.Exists)
            {
                CopyFiles(destination, "clientlogs", di, true);
            }
            else
            {
                di = new DirectoryInfo(Path.Combine(Path.GetTempPath(), @"fsc.client\log"));

                if (di.Exists)
                {
                    CopyFiles(destination, "clientlogs", di, true);
                }
            }
        }
    }
}
