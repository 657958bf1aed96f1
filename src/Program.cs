/*
 * Entry point: parses the arguments, runs each collection module in a fixed order against one ZIP
 * destination, and then tells the user where the file is. A bad argument is reported along with
 * the help text, and the run continues with default settings. A help request ends the program
 * without creating any archive. Progress appears on a single console line, and the include step
 * counts as an extra module when directories were given.
 */
namespace ClientInformationTool;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using ClientInformationTool.Modules;
using ClientInformationTool.Output;

internal class Program
{
    private static void Main(string[] args)
    {
        var version = Assembly.GetEntryAssembly()!.GetName().Version!;
        Console.Title = $"Evnerix Client Information Tool {version.Major}.{version.Minor}";

        Arguments arguments;
        try
        {
            arguments = new Arguments(args);
        }
        catch (ArgumentException ae)
        {
            Console.WriteLine($"Error: {ae.Message}");
            Arguments.Help();
            Console.WriteLine();
            Console.WriteLine("Operating with default settings...");
            arguments = Arguments.Default;
        }

        if (!arguments.Abort)
        {
            var destination = new ZIPDestination(arguments.Destination);
            var binaries = new List<(FileInfo file, FileVersionInfo version)>();
            // Two modules receive the same binaries list, so they share its contents in the order
            // they appear in this array.
            var modules = new IModule[]
            {
                new OSModule(),
                new EvnerixModule(),
                new FolioClientModule(binaries),
                new OSLogsModule(),
                new OfficeModule(),
                new ApplicationsModule(),
                new BrowserModule(),
                new UserModule(),
                new OpinionModule(binaries),
            };

            // The archive is disposed before the final message, so the reported file is complete;
            // it is still disposed if a module throws.
            using (destination)
            {
                var includeDirs = arguments.Include;
                var totalModules = includeDirs.Count > 0 ? modules.Length + 1 : modules.Length;
                for (var i = 0; i < modules.Length; i++)
                {
                    var module = modules[i];
                    // The trailing spaces and carriage return overwrite the previous progress text
                    // in place. With includes and nine modules, the counts run from 1/10 to 9/10
                    // and the include step shows 10/10.
                    Console.Write($"Evaluating '{module.Name}' ({(i + 1)}/{totalModules})...                                   \r");

                    module.Build(destination);
                }

                if (includeDirs.Count > 0)
                {
                    var includesModule = new IncludesModule(includeDirs);
                    Console.Write($"Evaluating '{includesModule.Name}' ({totalModules}/{totalModules})...                                   \r");
                    includesModule.Build(destination);
                }
            }

            Console.WriteLine($"Collection of client information complete, please submit '{destination.Path}' to the service desk!");
            Console.WriteLine();
            Console.WriteLine("Press any key to close this window...");
            // Waits for a key so the window stays open and the path remains visible.
            Console.ReadKey();
        }
    }
}
