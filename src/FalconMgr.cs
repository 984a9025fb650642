/*
 * Parses the command-line options into a Parameters object, checks them for the chosen command,
 * and hands off to the Network, Download, Discover, Upload, Generate or SendFile routine, or
 * prints help or usage instead. The handler lambda and Main share two captured locals, pauseOnExit
 * and retCode: the handler sets them and Main reads them only after Invoke returns.
 * ParametersBinder builds the Parameters instance by looking up the same Option objects that were
 * registered on the root command. The process exit code is 0 for success, 1 for partial success
 * and 2 for failure.
 */
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.Parsing;
using FalconMgr;
using Spectre.Console;
using static FalconMgr.UtilFunctions;

internal class Program
{
    static int Main(string[] args)
    {
        // Set inside the handler from -p and read only after Invoke returns, so the key-press wait
        // happens once the command has finished.
        bool pauseOnExit = false;

        // Written by the handler and returned from Main. It stays 0 when the handler returns early
        // for help or usage.
        int retCode = 0;

        // Every option has a single-dash alias and no default value, so an absent string option
        // binds to null and an absent flag binds to false.
        var folderOption = new Option<string>(
            "-f", "Controller Config Folder.");
        var pauseOption = new Option<bool>(
            "-p", "Pause at program completion.");
        var ipOption = new Option<string>(
            "-ip", "IP address of controller.");
        var fppOption = new Option<string>(
            "-fpp", "IP address of FPP Proxy.");
        var controllersOption = new Option<string>(
            "-ct", "Controllers json file.");
        // The value is handed to Network as given; nothing here checks its form or the *
        // placeholders.
        var newIPOption = new Option<string>(
            "-newIP", "New IP for the controller. Use * for any component you dont want to change.");
        var newMaskOption = new Option<string>(
            "-newMask", "New subnet mask for the controller");
        var newGWOption = new Option<string>(
            "-newGW", "New Gateway for the controller.");
        var newDNSOption = new Option<string>(
           "-newDNS", "New DNS for the controller.");

        var commandOption = new Option<string>(
            "-c", "Command.");
        var brandOption = new Option<string>(
            "-b", "Brand.");
        var xlightsOption = new Option<string>(
            "-x", "xLights show folder.");
        var fileOption = new Option<string>(
            "-s", "File to send.");
        var helpOption = new Option<bool>(
            "-h", "Help on a command if specified with a valid -c option.");
        var traceOption = new Option<bool>(
            "-t", "Trace calls.");

        // Each option must be added here as well as passed to ParametersBinder; the parser only
        // recognises options registered on the root command.
        var rootCommand = new RootCommand("RenneTo Falcon Controller Manager.");
        rootCommand.AddOption(folderOption);
        rootCommand.AddOption(pauseOption);
        rootCommand.AddOption(ipOption);
        rootCommand.AddOption(fppOption);
        rootCommand.AddOption(controllersOption);
        rootCommand.AddOption(newIPOption);
        rootCommand.AddOption(newMaskOption);
        rootCommand.AddOption(newGWOption);
        rootCommand.AddOption(newDNSOption);
        rootCommand.AddOption(commandOption);
        rootCommand.AddOption(brandOption);
        rootCommand.AddOption(xlightsOption);
        rootCommand.AddOption(fileOption);
        rootCommand.AddOption(helpOption);
        rootCommand.AddOption(traceOption);

        // The handler receives -c twice: as the first lambda argument, bound from commandOption,
        // and as parameters.command. Only the first is read below.
        rootCommand.SetHandler((command, parameters) =>
        {
            string? brand = parameters.brand;
            // The null-forgiving operators only silence the compiler. An absent option still
            // yields null here, which is why the checks below test for null before use.
            string ip = parameters.ip!;
            string controllers = parameters.controllers!;
            string xlights = parameters.xlights!;
            string file = parameters.file!;
            bool pause = parameters.pause;
            bool help = parameters.help;
            bool trace = parameters.trace;
            string folder = parameters.directory!;
            string fpp = parameters.fpp!;
            string newIP = parameters.newIP!;
            string newMask = parameters.newMask!;
            string newGW = parameters.newGW!;
            string newDNS = parameters.newDNS!;

            // Without -b the default banner is drawn; -b with an empty string draws no banner; any
            // other value is drawn as the banner text. For example, -b "" prints nothing and -b
            // Shop prints Shop.
            if (brand == null)
            {
                AnsiConsole.Write(
                    new FigletText("Falcon")
                        .Color(Color.Green));
            }
            else if (brand != "")
            {
                AnsiConsole.Write(
                    new FigletText(brand)
                        .Color(Color.Green));
            }

            // Assigned before the help branch, so -p also pauses after help output.
            pauseOnExit = pause;

            AnsiConsole.MarkupLine("[blue]RenneTo.com.[/]\n");
            AnsiConsole.MarkupLine($"[blue]Command: {command}[/]");

            // Help returns before any validation or controller work, leaving retCode at 0.
            // Commands are compared after ToLower, so Download and download match alike.
            if (help)
            {
                AnsiConsole.MarkupLine("[blue]ERRORLEVEL: 0 - Success, 1 - Partial Failure, 2 - Serious Failure[/]");
                // With no -c, or with an unrecognised one in the final else, general usage is
                // shown instead of per-command options.
                if (command == null)
                {
                    UtilFunctions.DisplayUsage(command);
                }
                else if (command.ToLower() == "download")
                {
                    AnsiConsole.MarkupLine("[blue]    -f <folder> : Folder to download controller configurations into.[/]");
                    // EscapeMarkup doubles the square brackets so Spectre.Console prints them
                    // literally instead of reading them as a style tag. The closing [/] stays real
                    // markup that ends the blue colour. Lines without brackets, such as the -f
                    // line above, need no escaping.
                    AnsiConsole.MarkupLine("[blue]    " + "[-ip <ip address>]".EscapeMarkup() + " : IP address to download from.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-fpp <ip address>]".EscapeMarkup() + " : FPP proxy to go through.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-ct <controllers json file>]".EscapeMarkup() + " : JSON file containing the list of controllers to download from.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-p]".EscapeMarkup() + " : Wait for key press after running command.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-t]".EscapeMarkup() + " : Trace calls.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-b]".EscapeMarkup() + " <brand> : Brand name.[/]");
                }
                else if (command.ToLower() == "upload")
                {
                    AnsiConsole.MarkupLine("[blue]    -f <folder> : Folder to upload controller configurations from.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-ip <ip address>]".EscapeMarkup() + " : IP address to upload to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-fpp <ip address>]".EscapeMarkup() + " : FPP proxy to go through.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-s <controller file>]".EscapeMarkup() + " : Controller file to upload from.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-ct <controllers json file>]".EscapeMarkup() + " : JSON file containing the list of controllers to upload to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-p]".EscapeMarkup() + " : Wait for key press after running command.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-t]".EscapeMarkup() + " : Trace calls.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-b]".EscapeMarkup() + " <brand> : Brand name.[/]");
                }
                else if (command.ToLower() == "discover")
                {
                    AnsiConsole.MarkupLine("[blue]    " + "[-ct <controllers json file>]".EscapeMarkup() + " : JSON file to create containing the discovered controllers.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-p]".EscapeMarkup() + " : Wait for key press after running command.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-t]".EscapeMarkup() + " : Trace calls.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-b]".EscapeMarkup() + " <brand> : Brand name.[/]");
                }
                else if (command.ToLower() == "generate")
                {
                    // The three required generate options are written without brackets, so these
                    // lines need no escaping.
                    AnsiConsole.MarkupLine("[blue]    -f <folder> : Folder to generate the controller configurations into.[/]");
                    AnsiConsole.MarkupLine("[blue]    -ct <controllers json file> : JSON file to generate a list of controllers into.[/]");
                    AnsiConsole.MarkupLine("[blue]    -x <xLights Show Folder> : xLights show folder to generate from.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-p]".EscapeMarkup() + " : Wait for key press after running command.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-b]".EscapeMarkup() + " <brand> : Brand name.[/]");
                }
                else if (command.ToLower() == "sendfile")
                {
                    // Here -s is shown without brackets because sendfile requires it; the sendfile
                    // branch below always validates it.
                    AnsiConsole.MarkupLine("[blue]    " + "-s <file>".EscapeMarkup() + " : File to send to controller.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-ip <ip address>]".EscapeMarkup() + " : IP address of the controller to send it to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-fpp <ip address>]".EscapeMarkup() + " : FPP proxy to go through.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-ct <controllers json file>]".EscapeMarkup() + " : JSON file to containing list of controllers to send the file to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-p]".EscapeMarkup() + " : Wait for key press after running command.[/]");
                    AnsiConsole.MarkupLine("[blue]    Files can be FL3, FSEQ, WAV, MP3 or PLST[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-t]".EscapeMarkup() + " : Trace calls.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-b]".EscapeMarkup() + " <brand> : Brand name.[/]");
                }
                else if (command.ToLower() == "network")
                {
                    AnsiConsole.MarkupLine("[blue]    " + "[-ip <ip address>]".EscapeMarkup() + " : IP address to change.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-fpp <ip address>]".EscapeMarkup() + " : FPP proxy to go through.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-ct <controllers json file>]".EscapeMarkup() + " : JSON file containing the list of controllers change.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "-newip <ip address>".EscapeMarkup() + " : IP address to change to. User * to keep an octet.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-newmask <ip address>]".EscapeMarkup() + " : Subnet mask to change to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-newgw <ip address>]".EscapeMarkup() + " : Gateway to change to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-newdns <ip address>]".EscapeMarkup() + " : DNS to change to.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-p]".EscapeMarkup() + " : Wait for key press after running command.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-t]".EscapeMarkup() + " : Trace calls.[/]");
                    AnsiConsole.MarkupLine("[blue]    " + "[-b]".EscapeMarkup() + " <brand> : Brand name.[/]");
                }
                else
                {
                    UtilFunctions.DisplayUsage(command);
                }
                // Ends the handler here, so no command runs when -h is given.
                return;
            }

            // Absent string options arrive as null. Turning them into empty strings lets the
            // routines below treat an absent option like an empty one. Controller.GetFPP, for one,
            // only falls back when the command-line value equals the empty string, so a null there
            // would be returned as the relay.
            if (fpp == null)
            {
                fpp = "";
            }

            if (newIP == null)
            {
                newIP = "";
            }

            if (newMask == null)
            {
                newMask = "";
            }

            if (newGW == null)
            {
                newGW = "";
            }

            if (newDNS == null)
            {
                newDNS = "";
            }

            // With no -c at all, usage is printed and retCode stays 0.
            if (command == null)
            {
                UtilFunctions.DisplayUsage(command);
            }
            else if (command.ToLower() == "network")
            {

                // Each optional address or file is checked only when it was given. Any failed
                // check ends the handler with retCode 2 before Network is called.
                if (fpp != null && fpp != "" && !ValidateIP(fpp))
                {
                    retCode = 2;
                    return;
                }

                if (ip != null && ip != "" && !ValidateIP(ip))
                {
                    retCode = 2;
                    return;
                }

                if (controllers != null && controllers != "" && !ValidateFile(controllers))
                {
                    retCode = 2;
                    return;
                }
                // At least one target is required: a single controller by -ip or a list by -ct.
                // Both may be given, and both are passed on.
                if (ip == null || ip == "")
                {
                    if (controllers == null || controllers == "")
                    {
                        AnsiConsole.MarkupLine("[red]-ip or -ct must be specified.[/]");
                        retCode = 2;
                        return;
                    }
                }

                // Network's return value becomes the exit code unchanged, so Network decides
                // between success, partial success and failure.
                retCode = Network(ip, controllers, newIP, newMask, newGW, newDNS, trace, fpp);
            }
            else if (command.ToLower() == "download")
            {
                // Without -f, configurations go into the current working directory.
                if (folder == null)
                {
                    folder = Environment.CurrentDirectory;
                }

                if (!ValidateFolderOption(folder))
                {
                    retCode = 2;
                    return;
                }

                // Same optional checks and target rule as for network, each failure giving retCode
                // 2.
                if (fpp != null && fpp != "" && !ValidateIP(fpp))
                {
                    retCode = 2;
                    return;
                }

                if (ip != null && ip != "" && !ValidateIP(ip))
                {
                    retCode = 2;
                    return;
                }

                if (controllers != null && controllers != "" && !ValidateFile(controllers))
                {
                    retCode = 2;
                    return;
                }

                if (ip == null || ip == "")
                {
                    if (controllers == null || controllers == "")
                    {
                        AnsiConsole.MarkupLine("[red]-ip or -ct must be specified.[/]");
                        retCode = 2;
                        return;
                    }
                }

                // fpp is the empty string here when no proxy was given.
                retCode = Download(folder, ip, controllers, trace, fpp);
            }
            else if (command.ToLower() == "discover")
            {
                // Without -ct the discovered list goes to controllers.json in the current
                // directory. -ct is not passed through ValidateFile here, because it names the
                // file to create.
                if (controllers == null)
                {
                    controllers = "controllers.json";
                }

                // Discover reports only true or false, so a failure maps to partial success (1)
                // and never to 2.
                if (!Discover(controllers, trace))
                {
                    retCode = 1;
                    return;
                }
            }
            else if (command.ToLower() == "upload")
            {
                // Folder default and folder check are the same as for download.
                if (folder == null)
                {
                    folder = Environment.CurrentDirectory;
                }

                if (!ValidateFolderOption(folder))
                {
                    retCode = 2;
                    return;
                }

                // An absent -s reaches Upload as an empty string; a given one must pass
                // ValidateFile first.
                if (file == null)
                {
                    file = "";
                }
                else if (!ValidateFile(file))
                {
                    retCode = 2;
                    return;
                }

                if (fpp != null && fpp != "" && !ValidateIP(fpp))
                {
                    retCode = 2;
                    return;
                }

                if (ip != null && ip != "" && !ValidateIP(ip))
                {
                    retCode = 2;
                    return;
                }

                if (controllers != null && controllers != "" && !ValidateFile(controllers))
                {
                    retCode = 2;
                    return;
                }
                if (ip == null || ip == "")
                {
                    if (controllers == null || controllers == "")
                    {
                        AnsiConsole.MarkupLine("[red]-ip or -ct must be specified.[/]");
                        retCode = 2;
                        return;
                    }
                }

                // Upload's return value becomes the exit code.
                retCode = Upload(folder, ip, controllers, trace, file, fpp);
            }
            else if (command.ToLower() == "generate")
            {
                // Generate receives no trace flag or proxy address. -ip is optional, and -ct may
                // be empty.
                if (folder == null)
                {
                    folder = Environment.CurrentDirectory;
                }

                if (!ValidateFolderOption(folder))
                {
                    retCode = 2;
                    return;
                }

                // The show folder given by -x has no default and goes through the same folder
                // check as -f.
                if (!ValidateFolderOption(xlights))
                {
                    retCode = 2;
                    return;
                }

                if (controllers == null)
                {
                    controllers = "";
                }

                // Unlike the commands that talk to controllers, generate does not require -ip or
                // -ct; both default to empty. An address is validated only when one is given.
                if (ip == null)
                {
                    ip = "";
                }

                if (ip != "" && !ValidateIP(ip))
                {
                    retCode = 2;
                    return;
                }

                retCode = Generate(folder, xlights, ip, controllers);
            }
            else if (command.ToLower() == "sendfile")
            {
                // Unlike upload, there is no empty-string default for -s here; the file check
                // always runs.
                if (!ValidateFile(file))
                {
                    retCode = 2;
                    return;
                }

                if (fpp != null && fpp != "" && !ValidateIP(fpp))
                {
                    retCode = 2;
                    return;
                }

                if (ip != null && ip != "" && !ValidateIP(ip))
                {
                    retCode = 2;
                    return;
                }

                if (controllers != null && controllers != "" && !ValidateFile(controllers))
                {
                    retCode = 2;
                    return;
                }
                // A missing target here gives retCode 1, where the other commands use 2.
                if (ip == null || ip == "")
                {
                    if (controllers == null || controllers == "")
                    {
                        AnsiConsole.MarkupLine("[red]-ip or -ct must be specified.[/]");
                        retCode = 1;
                        return;
                    }
                }

                // SendFile's return value becomes the exit code.
                retCode = SendFile(file, ip, controllers, trace, fpp);
            }
            else
            {
                // Any other -c value shows usage and leaves retCode at 0.
                UtilFunctions.DisplayUsage(command);
            }
        }, commandOption, new ParametersBinder(
                folderOption, pauseOption, ipOption, controllersOption,
                commandOption, brandOption, xlightsOption, fileOption, helpOption,
                traceOption, fppOption, newIPOption, newMaskOption, newGWOption, newDNSOption
            )
        );

        // Parses args and runs the handler synchronously. Its return value is not used; the exit
        // code comes from retCode as set inside the handler.
        rootCommand.Invoke(args);

        // The pause comes before the ERRORLEVEL summary, so that summary is printed only after a
        // key is pressed.
        if (pauseOnExit)
        {
            AnsiConsole.MarkupLine("[yellow]Hit any key to exit.[/]");
            Console.ReadKey();
        }

        Console.WriteLine();
        Console.WriteLine();

        // Any value other than 0 or 1 is reported as failure, while the number returned below is
        // retCode unchanged.
        if (retCode == 0)
        {
            AnsiConsole.MarkupLine("[green]ERRORLEVEL = 0 : Success.[/]");
        }
        else if (retCode == 1)
        {
            AnsiConsole.MarkupLine("[yellow]ERRORLEVEL = 1 : Partial success.[/]");
        }
        else
        {
            AnsiConsole.MarkupLine("[red]ERRORLEVEL = 2 : Failed.[/]");
        }

        // Becomes the process exit code, which batch scripts read as ERRORLEVEL.
        return retCode;
    }
}

/// <summary>
/// Holds the values of all fifteen options for one run. The empty-string initialisers are
/// overwritten by ParametersBinder, which stores null in these non-nullable properties when an
/// option is absent. Only brand is declared nullable, and the handler does tell null apart from
/// empty for it.
/// </summary>
public class Parameters
{
    public string directory { get; set; } = "";
    public bool pause { get; set; }
    public string ip { get; set; } = "";
    public string controllers { get; set; } = "";
    public string command { get; set; } = "";
    public string? brand { get; set; }
    public string xlights { get; set; } = "";
    public string file { get; set; } = "";
    public bool help { get; set; }
    public bool trace { get; set; }
    public string fpp { get; set; } = "";
    public string newIP { get; set; } = "";
    public string newMask { get; set; } = "";
    public string newGW { get; set; } = "";
    public string newDNS { get; set; } = "";
}

public class ParametersBinder : BinderBase<Parameters>
{
    private readonly Option<string> _folderOption;
    private readonly Option<bool> _pauseOption;
    private readonly Option<string> _ipOption;
    private readonly Option<string> _controllersOption;
    private readonly Option<string> _commandOption;
    private readonly Option<string> _brandOption;
    private readonly Option<string> _xlightsOption;
    private readonly Option<string> _fileOption;
    private readonly Option<bool> _helpOption;
    private readonly Option<bool> _traceOption;
    private readonly Option<string> _fppOption;
    private readonly Option<string> _newIPOption;
    private readonly Option<string> _newMaskOption;
    private readonly Option<string> _newGWOption;
    private readonly Option<string> _newDNSOption;

    /// <summary>
    /// Arguments are matched by position. Most of them are Option&lt;string&gt;, so swapping two at
    /// the call site still compiles but binds each value to the wrong property. The instances must
    /// be the same objects added to the root command, because lookup is by instance.
    /// </summary>
    public ParametersBinder(
        Option<string> _folderOption,
        Option<bool> _pauseOption,
        Option<string> _ipOption,
        Option<string> _controllersOption,
        Option<string> _commandOption,
        Option<string> _brandOption,
        Option<string> _xlightsOption,
        Option<string> _fileOption,
        Option<bool> _helpOption,
        Option<bool> _traceOption,
        Option<string> _fppOption,
        Option<string> _newIPOption,
        Option<string> _newMaskOption,
        Option<string> _newGWOption,
        Option<string> _newDNSOption

        )
    {
        // The parameters share the field names, so this. is required. Without it each assignment
        // would target the parameter and the field would stay null.
        this._folderOption = _folderOption;
        this._pauseOption = _pauseOption;
        this._ipOption = _ipOption;
        this._controllersOption = _controllersOption;
        this._commandOption = _commandOption;
        this._brandOption = _brandOption;
        this._xlightsOption = _xlightsOption;
        this._fileOption = _fileOption;
        this._helpOption = _helpOption;
        this._traceOption = _traceOption;
        this._fppOption = _fppOption;
        this._newIPOption = _newIPOption;
        this._newMaskOption = _newMaskOption;
        this._newGWOption = _newGWOption;
        this._newDNSOption = _newDNSOption;
    }

    /// <summary>
    /// Called when the handler is invoked. GetValueForOption returns null for an absent string
    /// option and false for an absent flag, and those values are copied into the new Parameters as
    /// they are.
    /// </summary>
    protected override Parameters GetBoundValue(BindingContext bindingContext)
    {

        return new Parameters
        {
            directory = bindingContext.ParseResult.GetValueForOption(_folderOption),
            pause = bindingContext.ParseResult.GetValueForOption(_pauseOption),
            ip = bindingContext.ParseResult.GetValueForOption(_ipOption),
            controllers = bindingContext.ParseResult.GetValueForOption(_controllersOption),
            command = bindingContext.ParseResult.GetValueForOption(_commandOption),
            brand = bindingContext.ParseResult.GetValueForOption(_brandOption),
            xlights = bindingContext.ParseResult.GetValueForOption(_xlightsOption),
            file = bindingContext.ParseResult.GetValueForOption(_fileOption),
            help = bindingContext.ParseResult.GetValueForOption(_helpOption),
            trace = bindingContext.ParseResult.GetValueForOption(_traceOption),
            fpp = bindingContext.ParseResult.GetValueForOption(_fppOption),
            newIP = bindingContext.ParseResult.GetValueForOption(_newIPOption),
            newMask = bindingContext.ParseResult.GetValueForOption(_newMaskOption),
            newGW = bindingContext.ParseResult.GetValueForOption(_newGWOption),
            newDNS = bindingContext.ParseResult.GetValueForOption(_newDNSOption),
        };
    }
}
