using System;
using System.Collections.Generic;
using System.IO;

namespace ClientInformationTool.Modules
{
    /// <summary>
    /// Copies each extra directory given on the command line into the package under "included".
    /// </summary>
    class IncludesModule : BaseModule
    {
        private IReadOnlyList<DirectoryInfo> sources;

        public IncludesModule(IReadOnlyList<DirectoryInfo> sources)
        {
            this.sources = sources;
        }

        public override string Name { get { return "Additional Directories"; } }

        public override void Build(IDestination destination)
        {
            foreach (var source in sources)
            {
                // Dropping the drive colon and a leading separator turns "C:\Data" into
                // "included\C\Data" and "/data" into "included/data", so rooted paths become
                // relative paths inside the package.
                CopyFiles(destination, Path.Combine("included", source.FullName.Replace(":", "").TrimStart(Path.DirectorySeparatorChar)), source, true);
            }
        }
    }
}
