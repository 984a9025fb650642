/*
 * Runs each command end to end by calling the program's entry point in-process with command-line
 * arguments. Run captures the Console and AnsiConsole output and the part of the device request
 * log written during the call. Each test builds its inputs in a private temporary folder, runs one
 * or more commands through Run, and then checks the return code, the printed text, the files
 * written and the exact HTTP requests the controllers received. Run swaps the process-wide Console
 * and AnsiConsole writers, and one test changes CurrentCulture, so the tests run one at a time.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using FalconMgr;
using Spectre.Console;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Each job through the program's own Main. The jobs that talk to controllers run against the
/// stand-in of stubs/devices.txt (stubs/run.sh), whose log of requests is at $STANDIN_LOG: 127.0.0.2
/// F16V3, 127.0.0.3 F16V4, 127.0.0.4 F48V5, 127.0.0.7 F16V3, 127.0.0.8 F48V4, proxy 127.0.0.5.
/// </summary>
public class JobTests : IDisposable
{
    /// <summary>
    /// A V3 settings file in the controller's XML form, with 0-based starts: Gate starts at
    /// s='300', and Upload_SendsTheFileToEachGeneration expects the controller to receive it as
    /// s1=301. The serial output's s='399' is sent unchanged as s0=399.
    /// </summary>
    const string V3File = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<settings version='1'>" +
        "<universes z='1' a='1' B='5' p='5'><un u='1' s='0' l='512' t='0' /></universes><strings c='2' p='5' m='0' a='1'>" +
        "<vs y='Bush' p='0' u='1' us='0' s='0' c='100' g='1' t='0' d='0' o='0' n='0' z='0' b='0' bl='0' ga='0' sr='0' si='0' e='1' />" +
        "<vs y='Gate' p='1' u='1' us='300' s='300' c='50' g='1' t='0' d='1' o='0' n='0' z='0' b='0' bl='0' ga='0' sr='2' si='0' e='1' />" +
        "</strings><serialoutputs><so t='0' b='4' sb='1' u='1' us='0' s='399' m='1' g='0' i='12' e='1' /></serialoutputs></settings>";

    const string V4File = "{\"C\":{\"A\":1,\"B\":0,\"O\":0,\"N\":\"Tree\",\"CP\":\"Xmas\",\"sm\":1}," +
        "\"I\":[{\"A\":[{\"p\":\"e\",\"u\":5,\"c\":510,\"uc\":3}]}]," +
        "\"SC\":[{\"A\":[{\"PL\":\"Xmas\",\"ST\":\"17:00:00\",\"ET\":\"23:00:00\",\"SD\":\"2026-12-01\",\"ED\":\"2026-12-31\",\"P\":5,\"WD\":127,\"R\":1,\"index\":0}]}]," +
        "\"S\":[{\"A\":[{\"p\":0,\"s\":0,\"r\":1,\"v\":1,\"u\":5,\"sc\":0,\"n\":80,\"z\":0,\"ns\":0,\"ne\":0,\"g\":10,\"o\":0,\"b\":100,\"gp\":1,\"nm\":\"Bush\",\"bl\":0,\"l\":14}," +
        "{\"p\":1,\"s\":0,\"r\":0,\"v\":0,\"u\":5,\"sc\":240,\"n\":60,\"z\":0,\"ns\":0,\"ne\":0,\"g\":10,\"o\":0,\"b\":100,\"gp\":1,\"nm\":\"Gate\",\"bl\":0,\"l\":14}]}]," +
        "\"P\":[{\"A\":[]}]}";

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own random folder under
    /// the temp path, and files from one test never reach another.
    /// </summary>
    readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    /// <summary>
    /// Deletes the folder recursively, taking with it the settings files and controller lists the
    /// commands wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Writes the text to a file of that name in the test's folder and returns the full path, so it
    /// can be passed straight to -s or -ct.
    /// </summary>
    string Write(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Main's ERRORLEVEL, what it printed, and the requests the stand-in logged meanwhile.
    /// </summary>
    static (int rc, string output, string requests) Run(params string[] args)
    {
        // When STANDIN_LOG is unset, no requests are collected and the third item comes back
        // empty.
        string? log = Environment.GetEnvironmentVariable("STANDIN_LOG");
        // Records the log's length before the run, so that only the requests appended by this run
        // are read afterwards.
        long mark = log == null ? 0 : new FileInfo(log).Length;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        // Colour and ANSI codes are turned off, so the captured text holds only the plain message
        // text that the assertions search for.
        AnsiConsole.Console = AnsiConsole.Create(new AnsiConsoleSettings { Out = new AnsiConsoleOutput(output), Ansi = AnsiSupport.No, ColorSystem = ColorSystemSupport.NoColors });
        // A wide profile keeps long messages on one line, so that Contains can match them whole.
        AnsiConsole.Console.Profile.Width = 1000;
        // Main is expected to return an int, which is unboxed here as the ERRORLEVEL.
        int rc = (int)typeof(UtilFunctions).Assembly.EntryPoint!.Invoke(null, new object[] { args })!;
        string requests = "";
        if (log != null)
        {
            using FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            fs.Seek(mark, SeekOrigin.Begin);
            requests = new StreamReader(fs).ReadToEnd();
        }
        return (rc, output.ToString(), requests);
    }

    [Theory]
    [InlineData("Missing command.")]
    [InlineData("Command 'foo' unknown.", "-c", "foo")]
    [InlineData("-newip <ip address> : IP address to change to.", "-c", "network", "-h")]
    public void HelpAndUsage(string expected, params string[] args)
    {
        // Help and usage errors still return 0; only the message text tells them apart.
        var (rc, output, _) = Run(args);
        Assert.Equal(0, rc);
        Assert.Contains(expected, output);
    }

    [Fact]
    public void Generate_WritesEachControllersSettingsAndTheControllersFile()
    {
        // The show folder holds the two xLights files that generate reads through -x.
        string show = Directory.CreateDirectory(Path.Combine(dir, "show")).FullName;
        const string controller = "Vendor=\"Falcon\" Variant=\"\" Protocol=\"E131\" DefaultBrightnessUnderFullControl=\"100\" AutoSize=\"1\" FullxLightsControl=\"TRUE\" ActiveState=\"Active\" AutoLayout=\"1\" FPPProxy=\"\"";
        // Each network element's BaudRate becomes a universe number: Garage gets universes 1 and
        // 2, and Roof gets universe 10. Each network holds 510 channels.
        File.WriteAllText(Path.Combine(show, "xlights_networks.xml"), "<Networks>" +
            $"<Controller Name=\"Garage\" Description=\"\" Model=\"F16V3\" IP=\"127.0.0.2\" {controller}><network MaxChannels=\"510\" BaudRate=\"1\"/><network MaxChannels=\"510\" BaudRate=\"2\"/></Controller>" +
            $"<Controller Name=\"Roof\" Description=\"\" Model=\"F16V4\" IP=\"127.0.0.3\" {controller}><network MaxChannels=\"510\" BaudRate=\"10\"/></Controller></Networks>");
        // StartChannel uses the "!Controller:channel" form, so the start is counted from the first
        // channel of the named controller.
        string Model(string name, string controllerName, int start, int nodes, string connection) =>
            $"<model name=\"{name}\" DisplayAs=\"Single Line\" StringType=\"RGB Nodes\" StartChannel=\"!{controllerName}:{start}\" parm1=\"1\" parm2=\"{nodes}\" parm3=\"1\" Controller=\"{controllerName}\"><ControllerConnection {connection}/></model>";
        File.WriteAllText(Path.Combine(show, "xlights_rgbeffects.xml"), "<xrgb><models>" +
            Model("Kid's Arch", "Garage", 1, 50, "Port=\"1\" Protocol=\"ws2811\"") +
            Model("Eave", "Garage", 151, 100, "Port=\"2\" Protocol=\"ws2811\" SmartRemote=\"1\"") +
            Model("Flood", "Garage", 600, 3, "Port=\"1\" Protocol=\"dmx\"") +
            // 10 nodes over 3 strings on ports 4 to 6: 3, 3 and 4.
            $"<model name=\"Star\" DisplayAs=\"Custom\" StringType=\"RGB Nodes\" StartChannel=\"!Garage:700\" parm1=\"1\" parm2=\"1\" parm3=\"1\" CustomStrings=\"3\" CustomModel=\"1;2;3;4;5|6;7;8;9;10\" Controller=\"Garage\"><ControllerConnection Port=\"4\" Protocol=\"ws2811\"/></model>" +
            Model("Eave", "Roof", 1, 100, "Port=\"2\" Protocol=\"ws2811\" SmartRemote=\"1\"") +
            Model("Ridge", "Roof", 301, 20, "Port=\"3\" Protocol=\"ws2811\" reverse=\"1\" gamma=\"2.2\"") +
            "</models></xrgb>");

        CultureInfo culture = CultureInfo.CurrentCulture;
        // Gamma is given as "2.2". Under de-DE it would read differently if it were parsed with
        // the current culture, so the expected g of 22 shows that it is read
        // culture-independently.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma decimal separator
        var (rc, _, _) = Run("-c", "generate", "-x", show, "-f", dir, "-ct", Path.Combine(dir, "controllers.json"));
        CultureInfo.CurrentCulture = culture;

        Assert.Equal(0, rc);
        XElement v3 = XDocument.Load(Path.Combine(dir, "127.0.0.2_settings.xml")).Root!;
        // The two Garage networks produce universes 1 and 2, in file order.
        Assert.Equal(new[] { "1", "2" }, v3.Element("universes")!.Elements("un").Select(u => (string)u.Attribute("u")!));
        XElement[] strings = v3.Element("strings")!.Elements("vs").ToArray();
        // Port 1 is written as p 0. The apostrophe in "Kid's Arch" checks that the name survives
        // XML escaping.
        Assert.Equal(("Kid's Arch", "0", "50", "0", "1"), ((string)strings[0].Attribute("y")!, (string)strings[0].Attribute("p")!, (string)strings[0].Attribute("c")!, (string)strings[0].Attribute("sr")!, (string)strings[0].Attribute("u")!));
        Assert.Equal(("Eave", "1", "100", "1"), ((string)strings[1].Attribute("y")!, (string)strings[1].Attribute("p")!, (string)strings[1].Attribute("c")!, (string)strings[1].Attribute("sr")!));
        // Star starts at channel 700, which is 699 counted from 0. Each RGB node takes 3 channels,
        // so the 3-node first string ends at 708 and the next 3-node string ends at 717.
        Assert.Equal(new[] { "699", "708", "717" }, strings.Where(vs => ((string)vs.Attribute("y")!).StartsWith("Star")).Select(vs => (string)vs.Attribute("s")!));
        // Channel 600 is the 90th of universe 2; serial port 1 is the second output.
        XElement serial = v3.Element("serialoutputs")!.Elements("so").ElementAt(1);
        // Universe 1 holds channels 1 to 510, so 600 − 510 = 90, which is written 0-based as 89.
        Assert.Equal(("2", "89"), ((string)serial.Attribute("u")!, (string)serial.Attribute("s")!));

        JsonNode v4 = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "127.0.0.3_settings.json")))!;
        // Roof's only network, with BaudRate 10, becomes the input universe 10.
        Assert.Equal(10, (int)v4["I"]![0]!["A"]![0]!["u"]!);
        JsonNode eave = v4["S"]![0]!["A"]![1]!, ridge = v4["S"]![0]!["A"]![2]!;
        Assert.Equal(("Eave", 1, 0), ((string)eave["nm"]!, (int)eave["r"]!, (int)eave["v"]!));
        // The reversed model, Ridge, swaps the r and v values that Eave has (1, 0 becomes 0, 1),
        // and its gamma of 2.2 is stored as 22, that is, times ten.
        Assert.Equal(("Ridge", 0, 1, 22), ((string)ridge["nm"]!, (int)ridge["r"]!, (int)ridge["v"]!, (int)ridge["g"]!));

        // generation and ports come from FalconController.Generation and Ports: F16V3 gives 3 and
        // 16, and F16V4 gives 4 and 16. Both fpp fields stay "" because the networks name no
        // FPPProxy.
        Assert.Equal("{\"controllers\":[{\"ip\":\"127.0.0.2\",\"generation\":3,\"ports\":16,\"fpp\":\"\"},{\"ip\":\"127.0.0.3\",\"generation\":4,\"ports\":16,\"fpp\":\"\"}],\"fpp\":\"\"}",
            File.ReadAllText(Path.Combine(dir, "controllers.json")));
    }

    [Fact]
    public void Discover_ListsTheFalconControllersOnly()
    {
        string file = Path.Combine(dir, "found.json");

        // With no -ip, discovery scans the network and writes what it finds to the -ct file.
        var (rc, _, _) = Run("-c", "discover", "-ct", file);

        Assert.Equal(0, rc);
        var found = JsonNode.Parse(File.ReadAllText(file))!["controllers"]!.AsArray()
            .Select(c => ((string)c!["ip"]!, (int)c["generation"]!, (int)c["ports"]!)).OrderBy(c => c.Item1);
        // 127.0.0.4 answers ZCPP only; 127.0.0.6 is a player that is no Falcon.
        Assert.Equal(new[] { ("127.0.0.2", 3, 16), ("127.0.0.3", 4, 16), ("127.0.0.4", 5, 48), ("127.0.0.7", 3, 16), ("127.0.0.8", 4, 48) }, found);
    }

    [Fact]
    public void Download_SavesEachGenerationsSettings()
    {
        var (rc, _, _) = Run("-c", "download", "-f", dir, "-ip", "127.0.0.2");

        Assert.Equal(0, rc);
        Assert.Equal(new[] { "Tree", "Star" }, XDocument.Load(Path.Combine(dir, "127.0.0.2_settings.xml")).Descendants("vs").Select(vs => (string)vs.Attribute("y")!));

        // The file-wide relay serves a controller that names none.
        string controllers = Write("relayed.json", "{\"fpp\":\"127.0.0.5\",\"controllers\":[{\"ip\":\"127.0.0.3\",\"generation\":4,\"ports\":16,\"fpp\":\"\"}]}");
        // The top-level "fpp" of the controllers file is used because the entry's own fpp is "",
        // so every request goes through the proxy path.
        var (rc4, _, requests) = Run("-c", "download", "-f", dir, "-ct", controllers);

        Assert.Equal(0, rc4);
        string[] queries = requests.Split('\n').Where(l => l.StartsWith("POST")).ToArray();
        // A V4 download takes five POST queries, each with an empty P object.
        Assert.Equal(5, queries.Length);
        Assert.All(queries, q => Assert.StartsWith("POST http://127.0.0.5/proxy/127.0.0.3/api {", q));
        Assert.All(queries, q => Assert.Contains("\"P\":{}}", q));
        JsonNode v4 = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "127.0.0.3_settings.json")))!;
        // The C.WP value comes back masked as eight asterisks.
        Assert.Equal(("Roof", "********", "Tree"), ((string)v4["C"]!["N"]!, (string)v4["C"]!["WP"]!, (string)v4["S"]![0]!["A"]![0]!["nm"]!));
    }

    [Fact]
    public void Upload_SendsTheFileToEachGeneration()
    {
        var (rc, _, requests) = Run("-c", "upload", "-ip", "127.0.0.7", "-s", Write("v3.xml", V3File));

        Assert.Equal(0, rc);
        // The file's universe (u='1', l='512') appears as u0=1 and s0=512.
        Assert.Contains("POST http://127.0.0.7/E131.htm c=0&d=1&z=1&a=1&B=5&u0=1&c0=1&s0=512&t0=0\n", requests);
        Assert.Contains("&s1=301&c1=50&d1=1&", requests);
        Assert.Contains("&y1=Gate&w1=2&x1=0", requests);
        Assert.Contains("POST http://127.0.0.7/SerialOutputs.htm a=0&btnSave=Save&t0=0&b0=4&S0=0&u0=1&s0=399\n", requests);

        // Uploading and then downloading the same V4 controller must give back the same input and
        // string arrays.
        var (rc4, _, _) = Run("-c", "upload", "-ip", "127.0.0.8", "-s", Write("v4.json", V4File));
        var (rcBack, _, _) = Run("-c", "download", "-f", dir, "-ip", "127.0.0.8");

        Assert.Equal((0, 0), (rc4, rcBack));
        JsonNode sent = JsonNode.Parse(V4File)!, back = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "127.0.0.8_settings.json")))!;
        Assert.Equal(sent["I"]!.ToJsonString(), back["I"]!.ToJsonString());
        Assert.Equal(sent["S"]!.ToJsonString(), back["S"]!.ToJsonString());
        // The controller name from the file (CP) and the schedule's playlist name are both kept as
        // "Xmas", and C.A stays 1.
        Assert.Equal(("Xmas", "Xmas", 1), ((string)back["C"]!["CP"]!, (string)back["SC"]![0]!["A"]![0]!["PL"]!, (int)back["C"]!["A"]!));
    }

    [Fact]
    public void Upload_ConvertsTheOtherFormat()
    {
        // A V3 XML file sent to a V4 unit is converted to V4 JSON before sending, and the output
        // names the target generation.
        var (rc, output, requests) = Run("-c", "upload", "-ip", "127.0.0.8", "-s", Write("v3.xml", V3File));

        Assert.Equal(0, rc);
        Assert.Contains("Uploading to V4 127.0.0.8.", output);
        // The Gate string's 0-based start of 300 is kept as sc 300 in JSON form, and its 50 nodes
        // appear as n 50.
        Assert.Contains("\"A\":[{\"p\":1,\"s\":0,\"r\":2,\"v\":1,\"u\":1,\"sc\":300,\"n\":50,", requests);
        Assert.Contains("\"M\":\"SE\",\"B\":0,\"E\":0,\"I\":0,\"P\":{\"sm\":0,\"su\":1,\"ssc\":399,", requests);

        // The reverse case: the V4 JSON is converted to V3 form fields, and Bush's 80 nodes are
        // sent as c0=80 on universe 5.
        var (rc3, output3, requests3) = Run("-c", "upload", "-ip", "127.0.0.7", "-s", Write("v4.json", V4File));

        Assert.Equal(0, rc3);
        Assert.Contains("Uploading to V3 127.0.0.7.", output3);
        Assert.Contains("&c0=80&d0=1&", requests3);
        Assert.Contains("&u0=5&y0=Bush&w0=1&x0=0", requests3);
        Assert.Contains("SerialOutputs.htm a=0&btnSave=Save&t0=2&b0=0&", requests3);

        // A file with no input or string groups converts to none.
        var (rcEmpty, outputEmpty, _) = Run("-c", "upload", "-ip", "127.0.0.7", "-s", Write("empty.json", "{\"C\":{\"A\":1},\"I\":[],\"SC\":[],\"S\":[],\"P\":[]}"));

        Assert.Equal(0, rcEmpty);
        Assert.Contains("Sending http://127.0.0.7/StringPorts.htm ... ok.", outputEmpty);
    }

    [Fact]
    public void Network_SetsTheNewAddressKeepingWhatIsNotGiven()
    {
        var (rc, _, requests) = Run("-c", "network", "-ip", "127.0.0.2", "-newIP", "*.*.*.12", "-newGW", "127.0.0.254");

        Assert.Equal(0, rc);
        Assert.Contains("POST http://127.0.0.2/config.htm mac=00-00-00-00-00-01&host=Garage&ip=127.0.0.12&gw=127.0.0.254&sub=255.0.0.0&dns1=127.0.0.1&dns2=\n", requests);
        // Reading config.htm back confirms that the device now reports the new address.
        Assert.Contains("<input type=\"hidden\" id=\"i\" value = \"127.0.0.12\">", FalconController.GetWebPage(false, "http://127.0.0.2/config.htm"));

        var (rc4, _, requests4) = Run("-c", "network", "-ip", "127.0.0.3", "-newIP", "10.*.*.13", "-newMask", "255.255.0.0");

        Assert.Equal(0, rc4);
        Assert.Contains("\"M\":\"NE\"", requests4);
        Assert.Contains("\"I\":\"10.0.0.13\",\"WI\":\"\",\"K\":\"255.255.0.0\",\"WK\":\"\",\"G\":\"127.0.0.1\",", requests4);
    }

    [Fact]
    public void SendFile_SendsToEachControllerOfTheFileAndFirmwareToItsEndpoint()
    {
        // A 1000-byte file makes the logged byte count easy to check.
        string file = Write("show.fseq", new string('x', 1000));
        string controllers = Write("two.json", "{\"controllers\":[{\"ip\":\"127.0.0.3\",\"generation\":4,\"ports\":16,\"fpp\":\"\"},{\"ip\":\"127.0.0.4\",\"generation\":5,\"ports\":48,\"fpp\":\"\"}]}");

        var (rc, _, requests) = Run("-c", "sendfile", "-s", file, "-ct", controllers);

        Assert.Equal(0, rc);
        // Each controller in the -ct file receives the file through upload.cgi, whatever its
        // generation.
        Assert.Contains("POST http://127.0.0.3/upload.cgi file show.fseq 1000 bytes", requests);
        Assert.Contains("POST http://127.0.0.4/upload.cgi file show.fseq 1000 bytes", requests);

        // A controller that does not answer fails the whole send.
        var (rcOffline, _, _) = Run("-c", "sendfile", "-s", file, "-ct", Write("offline.json", "{\"controllers\":[{\"ip\":\"127.0.0.3\",\"generation\":4,\"ports\":16,\"fpp\":\"\"},{\"ip\":\"127.0.0.9\",\"generation\":4,\"ports\":16,\"fpp\":\"\"}]}"));

        Assert.Equal(2, rcOffline);

        string firmware = Path.Combine(dir, "sr.fl3");
        File.WriteAllBytes(firmware, new byte[] { (byte)'F', (byte)'A', (byte)'L', (byte)'C', 0xfc, 0, 0, 0, 1, 2 });
        // A 10-byte file named sr.fl3 is routed to sendsrfw.cgi instead of upload.cgi.
        var (rcFirmware, _, requestsFirmware) = Run("-c", "sendfile", "-s", firmware, "-ip", "127.0.0.4");

        Assert.Equal(0, rcFirmware);
        Assert.Contains("POST http://127.0.0.4/sendsrfw.cgi file sr.fl3 10 bytes", requestsFirmware);
    }

    [Theory]
    [InlineData(2, "Skipping controller 127.0.0.9.", "-c", "download", "-ip", "127.0.0.9")]
    [InlineData(2, "Settings file not found for 127.0.0.8.", "-c", "upload", "-f", "{dir}", "-ip", "127.0.0.8")]
    [InlineData(1, "Settings file not found for 127.0.0.7.", "-c", "upload", "-f", "{dir}", "-ip", "127.0.0.7")]
    [InlineData(2, "-ip or -ct must be specified.", "-c", "network", "-newIP", "*.*.*.12")]
    [InlineData(1, "-ip or -ct must be specified.", "-c", "sendfile", "-s", "{dir}/show.fseq")]
    [InlineData(2, "is missing networks or rgbeffects files.", "-c", "generate", "-x", "{dir}", "-f", "{dir}")]
    public void ErrorPaths(int expectedRc, string expected, params string[] args)
    {
        // show.fseq is written first, so the sendfile case fails on the missing -ip or -ct and not
        // on a missing file.
        Write("show.fseq", "x");

        // "{dir}" in the inline data is replaced with this test's folder, which holds no settings
        // files and no xLights files.
        var (rc, output, _) = Run(args.Select(a => a.Replace("{dir}", dir)).ToArray());

        // The return code is 1 for some failures and 2 for others, for example 1 for the missing
        // V3 settings file and 2 for the missing V4 one, so both the code and the message are
        // checked.
        Assert.Equal(expectedRc, rc);
        Assert.Contains(expected, output);
    }
}
