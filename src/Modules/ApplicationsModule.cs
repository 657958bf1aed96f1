/*
 * Writes applications.json, which records the programs that handle common file types and the http
 * and https protocols, plus the installed applications listed under the registry uninstall keys.
 * For each extension or protocol, candidate ProgIDs are gathered in priority order into a
 * FileTypeProgIDSet, which drops duplicates and follows CurVer links. BuildFileType then takes the
 * first open, print and printto command found along that order. BuildFileTypeCommand records each
 * command and the version details of its executable. All output is nested in one JSON object whose
 * writer is disposed before Build returns.
 */
namespace ClientInformationTool.Modules;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

internal class ApplicationsModule : BaseModule
{
    /// <summary>
    /// Ordered, duplicate-free list of ProgIDs; insertion order is the priority used when picking
    /// shell commands.
    /// </summary>
    private class FileTypeProgIDSet(ApplicationsModule parent) : IReadOnlyList<string>
    {
        private readonly List<string> progIDs = [];

        public string this[int index] => this.progIDs[index];

        public int Count => this.progIDs.Count;

        public void Add(string progID)
        {
            // Null, empty and already present IDs are ignored, which also ends looping CurVer
            // chains: if A points to B and B back to A, adding A adds B, and the second A is
            // dropped.
            if (!string.IsNullOrEmpty(progID) && !this.progIDs.Contains(progID))
            {
                this.progIDs.Add(progID);

                // A ProgID's CurVer value is added right after it, so the versioned ID is tried
                // directly behind the one that refers to it.
                if (parent.TryGetClassesRegistry(progID, out var key) && key.TryGetValue<string>("CurVer", out var curVer))
                {
                    this.Add(curVer);
                }
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            return this.progIDs.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public override string Name => "Installed Applications";

    public override void Build(IDestination destination)
    {
        using (var destJSON = destination.CreateMetadata(@"applications.json"))
        {
            destJSON.WriteStartObject();
            this.BuildFileTypes(destJSON);
            this.BuildApplications(destJSON);
            destJSON.WriteEndObject();
        }
    }

    private void BuildFileTypes(IDestinationMetadata writer)
    {
        writer.WriteStartObject("filetypes");
        this.BuildFileType(writer, ".pdf");
        this.BuildFileType(writer, ".zip");
        this.BuildFileType(writer, ".tif");
        this.BuildFileType(writer, ".jpg");
        this.BuildFileType(writer, ".png");
        this.BuildFileType(writer, ".gif");
        this.BuildFileType(writer, ".txt");
        this.BuildFileType(writer, ".dwg");
        this.BuildFileType(writer, ".doc");
        this.BuildFileType(writer, ".docx");
        this.BuildFileType(writer, ".docm");
        this.BuildFileType(writer, ".odt");
        this.BuildFileType(writer, ".xls");
        this.BuildFileType(writer, ".xlsx");
        this.BuildFileType(writer, ".xlsm");
        this.BuildFileType(writer, ".ods");
        this.BuildFileType(writer, ".ppt");
        this.BuildFileType(writer, ".pptx");
        this.BuildFileType(writer, ".msg");
        this.BuildFileType(writer, ".eml");
        this.BuildFileType(writer, ".htm");
        this.BuildFileType(writer, ".html");

        this.BuildProtocol(writer, "http");
        this.BuildProtocol(writer, "https");
        writer.WriteEndObject();
    }

    private void BuildFileType(IDestinationMetadata writer, string type)
    {
        var progIDs = new FileTypeProgIDSet(this);
        // Per-user Explorer settings rank first: the UserChoice ProgID, then the Application entry
        // as an Applications\ key, then each entry under OpenWithProgids.
        if (this.TryGetUserRegistry(Path.Combine(@"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\", type), out var key))
        {
            if (key.TryGetSubKey("UserChoice", out var childKey) && childKey.TryGetValue<string>("Progid", out var progID))
            {
                progIDs.Add(progID);
            }

            if (key.TryGetValue<string>("Application", out progID))
            {
                progIDs.Add(@"Applications\" + progID);
            }

            if (key.TryGetSubKey("OpenWithProgids", out childKey))
            {
                foreach (var childValue in childKey.EnumerateValues())
                {
                    progIDs.Add(childValue.Item1);
                }
            }
        }

        // The extension's class key comes next: its default value, then its OpenWithProgids
        // entries. These only supply verbs that the per-user candidates left without a command.
        if (this.TryGetClassesRegistry(type, out key))
        {
            if (key.HasValue)
            {
                progIDs.Add(key.Value);
            }

            if (key.TryGetSubKey("OpenWithProgids", out var childKey))
            {
                foreach (var childValue in childKey.EnumerateValues())
                {
                    progIDs.Add(childValue.Item1);
                }
            }
        }

        // The object for the type is written even when no command was found, leaving it empty.
        writer.WriteStartObject(type);
        this.BuildFileType(writer, progIDs);
        writer.WriteEndObject();
    }

    private void BuildFileType(IDestinationMetadata writer, IReadOnlyList<string> progIDs)
    {
        string? openCommand = null;
        string? printCommand = null;
        string? printToCommand = null;

        // Each verb keeps the first non-blank command found, so later ProgIDs only fill verbs
        // still missing. For example, if the UserChoice ID has only open and a later ID has open
        // and print, open comes from the first and print from the second.
        foreach (var progID in progIDs)
        {
            if (this.TryGetClassesRegistry(progID, out var key))
            {
                if (string.IsNullOrWhiteSpace(openCommand) && key.TryGetSubKey(@"shell\open\command", out var childKey) && childKey.HasValue)
                {
                    openCommand = childKey.Value;
                }

                if (string.IsNullOrWhiteSpace(printCommand) && key.TryGetSubKey(@"shell\print\command", out childKey) && childKey.HasValue)
                {
                    printCommand = childKey.Value;
                }

                if (string.IsNullOrWhiteSpace(printToCommand) && key.TryGetSubKey(@"shell\printto\command", out childKey) && childKey.HasValue)
                {
                    printToCommand = childKey.Value;
                }
            }
        }

        // A verb whose command stayed blank gets no object.
        if (!string.IsNullOrWhiteSpace(openCommand))
        {
            writer.WriteStartObject("open");
            this.BuildFileTypeCommand(writer, openCommand);
            writer.WriteEndObject();
        }

        if (!string.IsNullOrWhiteSpace(printCommand))
        {
            writer.WriteStartObject("print");
            this.BuildFileTypeCommand(writer, printCommand);
            writer.WriteEndObject();
        }

        if (!string.IsNullOrWhiteSpace(printToCommand))
        {
            writer.WriteStartObject("printto");
            this.BuildFileTypeCommand(writer, printToCommand);
            writer.WriteEndObject();
        }
    }

    private void BuildFileTypeCommand(IDestinationMetadata writer, string command)
    {
        writer.WriteValue("command", command);

        // Extracts the executable from the command line; the command is non-blank here, so the
        // trimmed span has at least one character for the index below.
        var executablePath = command.AsSpan().Trim();
        // A quoted path ends at the closing quote, so "C:\Program Files\App\app.exe" "%1" gives
        // C:\Program Files\App\app.exe; without a closing quote it ends at the first space.
        if (executablePath[0] == '"')
        {
            executablePath = executablePath[1..];
            var end = executablePath.IndexOf('"');
            if (end >= 0)
            {
                executablePath = executablePath[..end];
            }
            else
            {
                end = executablePath.IndexOf(' ');
                if (end >= 0)
                {
                    executablePath = executablePath[..end];
                }
            }
        }
        else
        {
            // An unquoted path ends at the first space, so %SystemRoot%\notepad.exe %1 gives
            // %SystemRoot%\notepad.exe; an unquoted path containing spaces is cut at its first
            // space.
            var end = executablePath.IndexOf(' ');
            if (end >= 0)
            {
                executablePath = executablePath[..end];
            }
        }

        // Environment variables are expanded before the existence check, and version details are
        // written only for a file that exists.
        var target = new FileInfo(Environment.ExpandEnvironmentVariables(executablePath.ToString()));
        if (target.Exists)
        {
            this.DumpFileVersion(writer, target, true);
        }
    }

    private void BuildProtocol(IDestinationMetadata writer, string protocol)
    {
        var progIDs = new FileTypeProgIDSet(this);

        // For a protocol, the user's UrlAssociations choice ranks first.
        if (this.TryGetUserRegistry(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\" + protocol + @"\UserChoice", out var key)
            && key.TryGetValue<string>("ProgId", out var progID))
        {
            progIDs.Add(progID);
        }

        if (this.TryGetClassesRegistry(protocol, out key))
        {
            if (key.HasValue)
            {
                progIDs.Add(key.Value);
            }

            if (key.TryGetSubKey("OpenWithProgids", out var childKey))
            {
                foreach (var childValue in childKey.EnumerateValues())
                {
                    progIDs.Add(childValue.Item1);
                }
            }

            // The protocol key itself goes last, so its own shell commands serve only as a
            // fallback; it is added only when that key exists.
            progIDs.Add(protocol);
        }

        writer.WriteStartObject(protocol);
        this.BuildFileType(writer, progIDs);
        writer.WriteEndObject();
    }

    private void BuildApplications(IDestinationMetadata writer)
    {
        writer.WriteStartObject("applications");
        // On 64-bit Windows, native and 32-bit uninstall entries sit in separate keys and are
        // grouped under x64 and x86. On a 32-bit system the entries go directly under applications
        // without grouping.
        if (Environment.Is64BitOperatingSystem)
        {
            writer.WriteStartObject("x64");
            if (this.TryGetSystemRegistry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", out var key))
            {
                foreach (var subKey in key.EnumerateSubKeys())
                {
                    this.BuildApplication(writer, subKey);
                }
            }
            writer.WriteEndObject();

            writer.WriteStartObject("x86");
            if (this.TryGetSystemRegistry(@"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", out key))
            {
                foreach (var subKey in key.EnumerateSubKeys())
                {
                    this.BuildApplication(writer, subKey);
                }
            }
            writer.WriteEndObject();
        }
        else
        {
            if (this.TryGetSystemRegistry(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", out var key))
            {
                foreach (var subKey in key.EnumerateSubKeys())
                {
                    this.BuildApplication(writer, subKey);
                }
            }
        }
        writer.WriteEndObject();
    }

    private void BuildApplication(IDestinationMetadata writer, RegKey key)
    {
        // Each entry is named by the last segment of its registry key path; name, version and
        // developer are written only when their values are present.
        writer.WriteStartObject(Path.GetFileName(key.Name));
        if (key.TryGetValue<string>("DisplayName", out var application))
        {
            writer.WriteValue("name", application);
        }

        if (key.TryGetValue<string>("DisplayVersion", out var version))
        {
            writer.WriteValue("version", version);
        }

        if (key.TryGetValue<string>("Publisher", out var publisher))
        {
            writer.WriteValue("developer", publisher);
        }
        writer.WriteEndObject();
    }
}
