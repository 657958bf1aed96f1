/*
 * Exports the Windows Application and System event logs into the package as
 * eventlogs\application.evtx and eventlogs\system.evtx. It calls EvtExportLog from wevtapi and
 * reuses a single temporary file for both exports. On any other platform Build adds nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ClientInformationTool.Modules
{
    /// <summary>
    /// Windows application and operating system diagnosis logs module.
    /// </summary>
    internal class OSLogsModule : BaseModule
    {
        [DllImport("wevtapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool EvtExportLog(IntPtr session, string path, string query, string destination, uint flags);

        public override string Name { get { return "Windows Event Logs"; } }

        public override void Build(IDestination destination)
        {
            BuildEventLogs(destination);
        }

        private void BuildEventLogs(IDestination destination)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // GetTempFileName reserves a unique name by creating an empty file. That file is
                // deleted at once because EvtExportLog fails when the target file already exists.
                var tempfile = Path.GetTempFileName();

                File.Delete(tempfile);

                // Flag 1 is EvtExportLogChannelPath, so "Application" is read as a channel name,
                // and the "*" query selects every event. If the export fails, nothing is added for
                // that log.
                if (EvtExportLog(IntPtr.Zero, "Application", "*", tempfile, 1))
                {
                    using (var stream = destination.CreateContent(@"eventlogs\application.evtx"))
                    {
                        using (var input = new FileStream(tempfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            input.CopyTo(stream);
                        }
                    }
                }

                // Deleting here frees the same name for the System export. The final delete
                // removes the last export, and File.Delete does not throw when the file is already
                // gone.
                File.Delete(tempfile);

                if (EvtExportLog(IntPtr.Zero, "System", "*", tempfile, 1))
                {
                    using (var stream = destination.CreateContent(@"eventlogs\system.evtx"))
                    {
                        using (var input = new FileStream(tempfile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            input.CopyTo(stream);
                        }
                    }
                }

                File.Delete(tempfile);
            }
        }
    }
}
