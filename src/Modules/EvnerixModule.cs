/*
 * Writes evnerix.json as a "registry" object followed by a "files" object, where "files" has an
 * "applications" child and a "temporary" child. Build opens the writer and calls BuildRegistry,
 * BuildFilesystem and BuildTemp in that order, each between its own start and end calls. Each
 * helper must close every object it opens, so the writer is back at the depth where it started. A
 * registry key or folder that is absent adds no entry at all, not an empty one.
 */
using System;
using System.IO;

namespace ClientInformationTool.Modules
{
    /// <summary>
    /// Collects registry settings and installed or temporary files under the Evnerix folders into a
    /// single "evnerix.json" metadata document.
    /// </summary>
    class EvnerixModule : BaseModule
    {
        public override string Name { get { return "Installed Evnerix Applications"; } }

        public override void Build(IDestination destination)
        {
            // The using block disposes the writer only after the outermost object is closed. Every
            // WriteStartObject below must be matched by a WriteEndObject before that point.
            using (var writer = destination.CreateMetadata("evnerix.json"))
            {
                writer.WriteStartObject();

                BuildRegistry(writer);

                // BuildFilesystem and BuildTemp both write into this one "files" object, so
                // "applications" and "temporary" end up as sibling keys.
                writer.WriteStartObject("files");

                BuildFilesystem(writer);
                BuildTemp(writer);

                writer.WriteEndObject();

                writer.WriteEndObject();
            }
        }

        private void BuildRegistry(IDestinationMetadata writer)
        {
            writer.WriteStartObject("registry");

            // The out variables are reused for the policy keys below. Each Try call assigns them
            // again, so a key found earlier never carries into a later block.
            if (TryGetUserRegistry(@"Software\Evnerix", out var regUser))
            {
                writer.WriteStartObject(@"HKCU\Software\Evnerix");
                DumpRegistry(writer, regUser, true);
                writer.WriteEndObject();
            }

            if (TryGetSystemRegistry(@"Software\Evnerix", out var regSystem))
            {
                writer.WriteStartObject(@"HKLM\Software\Evnerix");
                DumpRegistry(writer, regSystem, true);
                writer.WriteEndObject();
            }

            if (TryGetUserRegistry(@"Software\Policies\Evnerix", out regUser))
            {
                writer.WriteStartObject(@"HKCU\Software\Policies\Evnerix");
                DumpRegistry(writer, regUser, true);
                writer.WriteEndObject();
            }

            if (TryGetSystemRegistry(@"Software\Policies\Evnerix", out regSystem))
            {
                writer.WriteStartObject(@"HKLM\Software\Policies\Evnerix");
                DumpRegistry(writer, regSystem, true);
                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        private void BuildFilesystem(IDestinationMetadata writer)
        {
            writer.WriteStartObject(@"applications");

            // Program Files, then the x86 Program Files, then ProgramData are dumped one after
            // another into the same "applications" object. The x86 folder is only checked on a
            // 64-bit OS.
            var di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Evnerix"));

            if (di.Exists)
            {
                DumpFiles(writer, di, true);
            }

            if (Environment.Is64BitOperatingSystem)
            {
                di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Evnerix"));

                if (di.Exists)
                {
                    DumpFiles(writer, di, true);
                }
            }

            di = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Evnerix"));

            if (di.Exists)
            {
                DumpFiles(writer, di, true);
            }

            writer.WriteEndObject();
        }

        private void BuildTemp(IDestinationMetadata writer)
        {
            writer.WriteStartObject(@"temporary");

            // The three temp subfolders are checked independently, so any mix of them may be
            // present. Each one found is dumped into the same "temporary" object.
            var di = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "Evnerix"));

            if (di.Exists)
            {
                DumpFiles(writer, di, true);
            }

            di = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "evnerix.plugin"));

            if (di.Exists)
            {
                DumpFiles(writer, di, true);
            }

            di = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "fsc.client"));

            if (di.Exists)
            {
                DumpFiles(writer, di, true);
            }

            writer.WriteEndObject();
        }
    }
}
