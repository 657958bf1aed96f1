using System.IO;

namespace ClientInformationTool
{
    /// <summary>
    /// Each module writes its output through this, using paths relative to the destination.
    /// </summary>
    internal interface IDestination
    {
        /// <summary>
        /// Create a destination containing Metadata
        /// </summary>
        /// <param name="path">Path (including filename) in the destination.</param>
        /// <returns>An Metadata instance which needs to always be disposed.</returns>
        IDestinationMetadata CreateMetadata(string path);

        /// <summary>
        /// Create a destination object containing loose content.
        /// </summary>
        /// <param name="path">Path (including filename) in the destination.</param>
        /// <returns>A writable content stream which needs to always be disposed.</returns>
        Stream CreateContent(string path);
    }
}
