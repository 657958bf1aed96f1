/*
 * Turns the command-line arguments into three things: an output directory, a list of extra
 * directories to include, and an abort flag for help requests. Parse walks the arguments once with
 * a two-state machine. In the default state a token is either an option or the output path, and
 * after --include the next token must be an existing directory. The public constructor parses,
 * falls back to the current directory and creates it. The private constructor backs Default, which
 * is used when parsing throws.
 */
namespace ClientInformationTool;

using System.IO;

internal class Arguments
{
    /// <summary>
    /// Fallback with the current directory, no includes and Abort false; unlike the public
    /// constructor it does not create the directory.
    /// </summary>
    public static readonly Arguments Default = new();
    private readonly List<DirectoryInfo> include = [];

    private Arguments()
    {
        this.Destination = new DirectoryInfo(Environment.CurrentDirectory);
    }

    public Arguments(string[] args)
    {
        this.Parse(args);
        this.Destination ??= new DirectoryInfo(Environment.CurrentDirectory);
        // Create runs even after a help request, so the destination exists whenever this
        // constructor returns without throwing.
        this.Destination.Create();
    }

    public bool Abort { get; private set; } = false;

    public DirectoryInfo Destination { get; private set; }

    public IReadOnlyList<DirectoryInfo> Include => this.include;

    private void Parse(string[] args)
    {
        State state = State.Destination;

        foreach (var arg in args)
        {
            if (state == State.Destination)
            {
                // Options compare case-insensitively, so -h, -H and --Help all match.
                switch (arg.ToUpperInvariant())
                {
                    case "-H":
                    case "--HELP":
                        this.Abort = true;
                        Arguments.Help();
                        return;
                    case "--INCLUDE":
                        state = State.Include;
                        continue;
                    default:
                        if (arg.StartsWith('-'))
                            throw new ArgumentException($"Unknown argument '{arg}'!");
                        break;
                }

                try
                {
                    // Every token that is not an option lands here; with several such tokens, the
                    // last one wins.
                    this.Destination = new DirectoryInfo(arg);
                }
                catch
                {
                    throw new ArgumentException($"Please specify a valid path for the output directory! ({arg})");
                }
            }
            else if (state == State.Include)
            {
                try
                {
                    var entry = new DirectoryInfo(arg);
                    if (entry.Exists)
                    {
                        this.include.Add(entry);
                    }
                    else
                    {
                        throw new ArgumentException($"Please specify an existing directory to include! ({arg})");
                    }
                }
                catch
                {
                    throw new ArgumentException($"Please specify an existing directory to include! ({arg})");
                }
                finally
                {
                    // Returns to the default state after each included path, so every --include
                    // takes exactly one path; a trailing --include with nothing after it adds
                    // nothing.
                    state = State.Destination;
                }
            }
        }
    }

    public static void Help()
    {
        Console.WriteLine("ClientInformationTool.exe <options> [output]");
        Console.WriteLine();
        Console.WriteLine("options:");
        Console.WriteLine("  -h/--help    Display this help text");
        Console.WriteLine("     --include Additional directory to include in the ZIP file, can be used multiple times");
        Console.WriteLine("output: Target directory for ZIP file, default '.\\'");
    }

    private enum State
    {
        Destination,
        Include,
    }
}
