/*
 * Writes office.json with the executable versions of Outlook, Word, Excel and PowerPoint and each
 * application's add-in registry keys. An application's install folder is derived from its COM
 * class CurVer value. That folder is then looked up in both the OfficeNN and root\OfficeNN layouts
 * under Program Files and, on a 64-bit OS, under the x86 Program Files. Only what exists is
 * written, so an application that is not installed adds nothing.
 */
using System;
using System.IO;

namespace ClientInformationTool.Modules
{
    class OfficeModule : BaseModule
    {
        public override string Name { get { return "Microsoft Office Settings"; } }

        public override void Build(IDestination destination)
        {
            using (var writer = destination.CreateMetadata("office.json"))
            {
                writer.WriteStartObject();

                BuildApplications(writer);
                BuildAddins(writer);

                writer.WriteEndObject();
            }
        }

        private void BuildApplications(IDestinationMetadata writer)
        {
            writer.WriteStartObject("applications");

            BuildApplication(writer, @"Outlook.Application\CurVer", "outlook.exe");
            BuildApplication(writer, @"Word.Application\CurVer", "winword.exe");
            BuildApplication(writer, @"Excel.Application\CurVer", "excel.exe");
            BuildApplication(writer, @"PowerPoint.Application\CurVer", "powerpnt.exe");

            writer.WriteEndObject();
        }

        private void BuildApplication(IDestinationMetadata writer, string registry, string appname)
        {
            // The key must have a value, because the version number is parsed from reg.Value. A
            // key without one is skipped.
            if (TryGetClassesRegistry(registry, out var reg) && reg.HasValue)
            {
                // The major version is the text after the last dot. For example,
                // "Word.Application.16" gives major "16", which leads to Microsoft
                // Office\Office16\winword.exe.
                var index = reg.Value.LastIndexOf('.');

                // A CurVer value with no dot yields no major version, so nothing is recorded for
                // that application.
                if (index >= 0)
                {
                    var major = reg.Value.Substring(index + 1);

                    var fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), $@"Microsoft Office\Office{major}", appname));

                    if (fi.Exists)
                    {
                        DumpFileVersion(writer, fi, true);
                    }
                    else
                    {
                        // The root layout is tried only when the OfficeNN path is missing, so at
                        // most one file per Program Files folder is recorded.
                        fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), $@"Microsoft Office\root\Office{major}", appname));

                        if (fi.Exists)
                        {
                            DumpFileVersion(writer, fi, true);
                        }
                    }

                    // The x86 folder is searched regardless of what was found above. One
                    // application can therefore produce two entries when it exists under both
                    // folders.
                    if (Environment.Is64BitOperatingSystem)
                    {
                        fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), $@"Microsoft Office\Office{major}", appname));

                        if (fi.Exists)
                        {
                            DumpFileVersion(writer, fi, true);
                        }
                        else
                        {
                            fi = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), $@"Microsoft Office\root\Office{major}", appname));

                            if (fi.Exists)
                            {
                                DumpFileVersion(writer, fi, true);
                            }
                        }
                    }
                }
            }
        }

        private void BuildAddins(IDestinationMetadata writer)
        {
            writer.WriteStartObject("addins");

            BuildAddin(writer, "Outlook");
            BuildAddin(writer, "Word");
            BuildAddin(writer, "Excel");
            BuildAddin(writer, "PowerPoint");

            writer.WriteEndObject();
        }

        private void BuildAddin(IDestinationMetadata writer, string application)
        {
            // For "Word" this gives Software\Microsoft\Office\Word\Addins. The same relative path
            // is read from both HKCU and HKLM, and each written key name is prefixed with its
            // hive, such as HKCU\Software\Microsoft\Office\Word\Addins.
            var path = Path.Combine(@"Software\Microsoft\Office", application, "Addins");

            if (TryGetUserRegistry(path, out var reg))
            {
                writer.WriteStartObject(Path.Combine("HKCU", path));
                DumpRegistry(writer, reg, true);
                writer.WriteEndObject();
            }

            if (TryGetSystemRegistry(path, out reg))
            {
                writer.WriteStartObject(Path.Combine("HKLM", path));
                DumpRegistry(writer, reg, true);
                writer.WriteEndObject();
            }
        }
    }
}
