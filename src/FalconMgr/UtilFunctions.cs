/*
 * Implements the command-line actions for managing lighting controllers: discovering them on local
 * networks, downloading and uploading their settings files, generating settings from a show
 * folder's networks and rgbeffects XML files, sending firmware or data files, and changing network
 * addresses. Network, Upload, SendFile and Download each have a per-controller method and a
 * wrapper that either takes one IP or reads a controllers JSON file and loops over its entries,
 * keeping the highest result code, so 0 means all succeeded and 2 is the worst failure. Each
 * per-controller method first queries the controller with FalconController.Augment, lets its
 * reported generation override the one passed in, and branches to FalconV3 or FalconV4 code.
 * Sending one file to several controllers runs on threads that share a start gate and a
 * mutex-guarded result.
 */
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;

namespace FalconMgr
{
    /// <summary>
    /// Static helper class; its only state is the three static sync fields further down, which
    /// every DoSendFile call shares.
    /// </summary>
    internal class UtilFunctions
    {
        /// <summary>
        /// Prints the command error, then the command list. A null command means none was given;
        /// any other value is echoed back as unknown.
        /// </summary>
        public static void DisplayUsage(String command)
        {
            if (command != null)
                AnsiConsole.MarkupLine("[red]Command '" + command + "' unknown.[/]");
            else
                AnsiConsole.MarkupLine("[red]Missing command.[/]");

            AnsiConsole.MarkupLine("[blue]Available Commands: -c <command>\n" +
                "   Discover\n" +
                "   Download\n" +
                "   Upload\n" +
                "   Generate\n" +
                "   SendFile\n" +
                "   Network[/]");
            AnsiConsole.MarkupLine("[blue]Use -c <command> -h for help on a command.[/]");
        }

        /// <summary>
        /// Returns true when the folder exists as given or after being joined to the current
        /// directory with a backslash; otherwise, including for null, it prints a red message and
        /// returns false. Example: "shows" with current directory C:\work is checked as "shows" and
        /// then as "C:\work\shows".
        /// </summary>
        public static Boolean ValidateFolderOption(String folder)
        {
            if (folder != null)
            {
                if (Directory.Exists(folder))
                    return true;
                if (Directory.Exists(Environment.CurrentDirectory+"\\"+ folder))
                    return true;

                AnsiConsole.MarkupLine("[red]Folder: '" + folder + "' does not exist. Current working folder: "+ Environment.CurrentDirectory + "[/]");
                
            }
            else
            {
                AnsiConsole.MarkupLine("[red]Folder not specified.[/]");
            }

            return false;
        }

        /// <summary>
        /// Accepts the string when IPAddress.TryParse succeeds. TryParse leaves ipAddress null on
        /// failure, so the single null test below covers both a null input and an unparseable one.
        /// </summary>
        public static Boolean ValidateIP(String ip)
        {
            System.Net.IPAddress ipAddress = null;
            if (ip != null) 
            {
                System.Net.IPAddress.TryParse(ip, out ipAddress);
            }

            if (ip == null || ipAddress == null)
            {
                AnsiConsole.MarkupLine("[red]IP Address: '" + ip + "' is not valid[/]");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Uses the same two-step existence check as ValidateFolderOption, but for files: first as
        /// given, then under the current directory. In any other case it prints the reason and
        /// returns false.
        /// </summary>
        public static Boolean ValidateFile(String file)
        {
            if (file != null)
            {
                if (File.Exists(file))
                    return true;
                if (File.Exists(Environment.CurrentDirectory + "\\" + file))
                    return true;

                AnsiConsole.MarkupLine("[red]File: '" + file + "' does not exist. Current working folder: " + Environment.CurrentDirectory + "[/]");

            }
            else
            {
                AnsiConsole.MarkupLine("[red]File not specified.[/]");
            }

            return false;
        }

        /// <summary>
        /// Changes one controller's network settings. A generation of -1 means use whatever the
        /// controller reports; any other value is checked against the controller and replaced if
        /// they differ. Returns 0 once a V3 or V4 network call is made, and 2 when the controller
        /// can't be reached, the new address is invalid or the generation is unsupported.
        /// </summary>
        internal static int Network(String ip, int generation, String newIP, String newMask, String newGW, String newDNS, Boolean trace, String fpp)
        {
            int res = 0;
            FalconController c = new FalconController(ip, "", "", "", fpp);
            // A controller whose Augment call returns false is skipped with result 2 and nothing
            // else is tried; Generation() is only read after Augment succeeds.
            if (!c.Augment(trace))
            {
                AnsiConsole.MarkupLine("[red]    Skipping controller " + ip + ".[/]");
                return 2;
            }

            // -1 is the single-IP path's marker for an unknown generation. The controllers-file
            // path passes its stored generation, and the live answer replaces it whenever the two
            // disagree.
            if (generation == -1)
            {
                generation = c.Generation();
            }
            else
            {
                int g = c.Generation();
                if (g != generation)
                {
                    AnsiConsole.MarkupLine("[yellow]    generation in controllers file did not match the controller. Overriding " + generation + " to " + g + ".[/]");
                    generation = g;
                }
            }

            String[] oldbits = ip.Split('.');
            String[] newbits = newIP.Split('.');
            String[] actualbits = new String[4];

            for (int i = 0; i < 4; i++)
            {
                if (newbits[i] == "*")
                    actualbits[i] = oldbits[i];
                else
                    actualbits[i] = newbits[i];
            }
            String actualIP = String.Join(".", actualbits);
            // The merged address is validated after substitution, so a bad octet in newIP is
            // caught here and reported with both the old and the merged address.
            if (!UtilFunctions.ValidateIP(actualIP))
            {
                AnsiConsole.MarkupLine("[yellow]    IP address invalid '" + ip + "' -> '"+ actualIP+"'.[/]");
                res = 2;
            }
            else if (generation == 2)
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 2;
            }
            else if (generation == 3)
            {
                // The result of the generation-specific Network call is not used, so res stays 0
                // on this branch and the next.
                FalconV3.Network(ip, actualIP, newMask, newGW, newDNS, trace, fpp);
            }
            else if (generation == 4 || generation == 5)
            {
                FalconV4.Network(ip, actualIP, newMask, newGW, newDNS, trace, fpp);
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 2;
            }

            return res;
        }
        /// <summary>
        /// Entry point for the network command. A non-empty ip handles that one controller with
        /// generation detection. Otherwise every controller in the controllers file is processed
        /// with its stored generation and the proxy resolved by GetFPP. The highest per-controller
        /// code is returned; for example, codes 0, 2, 0 give 2.
        /// </summary>
        internal static int Network(String ip, String controllers, String newIP, String newMask, String newGW, String newDNS, Boolean trace, String fpp)
        {
            int res = 0;
            if (ip != null && ip != "")
            {
                res = Math.Max(Network(ip, -1, newIP, newMask, newGW, newDNS, trace, fpp), res);
            }
            else
            {
                // A read or parse failure from ReadControllers, or any exception while looping,
                // stops the loop and returns 2 after printing the message.
                try
                {
                    Controllers cs = ReadControllers(controllers);

                    foreach (Controller c in cs.controllers)
                    {
                        res = Math.Max(Network(c.ip, c.generation, newIP, newMask, newGW, newDNS, trace, c.GetFPP(fpp, cs.fpp)), res);
                    }
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine("[red]" + ex.Message + "[/]");
                    return 2;
                }
            }
            return res;
        }

        /// <summary>
        /// Uploads a saved settings file to one controller, choosing the file by generation. V3
        /// controllers take an XML file, or a JSON file converted with FalconV4.Convert. V4 and V5
        /// controllers take a JSON file, or an XML file converted with FalconV3.Convert. Returns
        /// the upload's own result, or 1 or 2 when no usable file is found or loading fails.
        /// </summary>
        internal static int Upload(String directory, String ip, int generation, bool trace, String file, String fpp)
        {
            int res = 0;

            FalconController c = new FalconController(ip, "", "", "", fpp);
            if (!c.Augment(trace))
            {
                AnsiConsole.MarkupLine("[red]    Skipping controller " + ip + ".[/]");
                return 2;
            }

            if (generation == -1)
            {
                generation = c.Generation();
            }
            else
            {
                int g = c.Generation();
                if (g != generation)
                {
                    AnsiConsole.MarkupLine("[yellow]    generation in controllers file did not match the controller. Overriding " + generation + " to " + g + ".[/]");
                    generation = g;
                }
            }

            if (generation == 2)
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 2;
            }
            else if (generation == 3)
            {
                String fileName = "";

                if (file == "")
                {
                    fileName = directory + (directory != "" ? "\\" : "") + ip + "_settings.xml";
                }
                else
                {
                    fileName = file.ToLower();
                }

                // The extension test is what selects the loader. An explicit file keeps its name
                // for the fallback, so "show.xml" on a V3 controller loads here directly, while
                // "show.json" fails this test and is tried as JSON below.
                if (File.Exists(fileName) && fileName.EndsWith(".xml"))
                {
                    FalconV3 falcon = new FalconV3(fileName, trace);
                    res = falcon.Upload(ip, trace, c.GetMode(), c.GetFPP(fpp, ""));
                }
                else
                {
                    // Only the default name is switched to its .json form; an explicit file is
                    // retested unchanged against the .json ending.
                    if (file == "")
                    {
                        fileName = directory + (directory != "" ? "\\" : "") + ip + "_settings.json";
                    }
                    if (File.Exists(fileName) && fileName.EndsWith(".json"))
                    {
                        FalconV4 v4 = null;

                        try
                        {
                            v4 = new FalconV4(fileName, trace);
                        }
                        catch (Exception e)
                        {
                            AnsiConsole.MarkupLine("[red]    Error loading " + fileName + ". " + e.Message + ".Current folder " + Environment.CurrentDirectory + "[/]");
                            return 2;
                        }
                        
                        FalconV3 f = null;
                        try
                        {
                            f = v4.Convert();
                        }
                        catch (Exception e)
                        {
                            AnsiConsole.MarkupLine("[red]    Error converting " + fileName + " to V3. " + e.Message + "[/]");
                            return 2;
                        }
                        res = f.Upload(ip, trace, c.GetMode(), fpp);
                    }
                    else
                    {
                        AnsiConsole.MarkupLine("[red]    Settings file not found for " + ip + ". Current folder " + Environment.CurrentDirectory + "[/]");
                        res = 1;
                    }
                }
            }
            else if (generation == 4 || generation == 5)
            {
                // Mirrors the V3 branch with the preference reversed: JSON first, then XML
                // converted to V4.
                String fileName = "";

                if (file == "")
                {
                    fileName = directory + (directory != "" ? "\\" : "") + ip + "_settings.json";
                }
                else
                {
                    fileName = file.ToLower();
                }

                if (File.Exists(fileName) && fileName.EndsWith(".json"))
                {
                    FalconV4 v4 = new FalconV4(fileName, trace);
                    res = v4.Upload(ip, trace, fpp);
                }
                else
                {
                    if (file == "")
                    {
                        fileName = directory + (directory != "" ? "\\" : "") + ip + "_settings.xml";
                    }
                    if (File.Exists(fileName) && fileName.EndsWith(".xml"))
                    {
                        FalconV3 v3 = null;

                        try
                        {
                            v3 = new FalconV3(fileName, trace);
                        }
                        catch (Exception e)
                        {
                            AnsiConsole.MarkupLine("[red]    Error loading " + fileName + ". " + e.Message + ".Current folder " + Environment.CurrentDirectory + "[/]");
                            return 2;
                        }

                        // The XML file is loaded and converted in two separate steps so that a
                        // load error and a conversion error each print their own message. Either
                        // one returns 2 before any upload is attempted.
                        FalconV4 v4 = null;
                        try
                        {
                            v4 = v3.Convert();
                        }
                        catch (Exception e)
                        {
                            AnsiConsole.MarkupLine("[red]    Error converting " + fileName + " to V4. " + e.Message + "[/]");
                            return 2;
                        }

                        res = v4.Upload(ip, trace, fpp);
                    }
                    else
                    {
                        AnsiConsole.MarkupLine("[red]    Settings file not found for " + ip + ". Current folder " + Environment.CurrentDirectory + "[/]");
                        res = 2;
                    }
                }
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 2;
            }

            return res;
        }

        internal static bool IsOnline(string ip, String fpp)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(5);
                    HttpResponseMessage response;
                    if (fpp == "")
                    {
                        response = client.GetAsync("http://" + ip + "/status.xml").Result;
                    }
                    else
                    {
                        response = client.GetAsync("http://" + fpp + "/proxy/" + ip + "/status.xml").Result;
                    }
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Upload wrapper with the same single-IP versus controllers-file split and max-of-results
        /// rule as the Network wrapper. The directory and file are passed unchanged to every
        /// controller, so an explicit file is uploaded to each controller in the list.
        /// </summary>
        internal static int Upload(String directory, String ip, String controllers, Boolean trace, String file, String fpp)
        {
            int res = 0;

            if (ip != null && ip != "")
            {
                res = Math.Max(Upload(directory, ip, -1, trace, file, fpp), res);
            }
            else
            {
                try
                {
                    Controllers cs = ReadControllers(controllers);

                    foreach (Controller c in cs.controllers)
                    {
                        res = Math.Max(Upload(directory, c.ip, c.generation, trace, file, c.GetFPP(fpp, cs.fpp)), res);
                    }
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine("[red]" + ex.Message + "[/]");
                    return 2;
                }
            }
            return res;
        }

        /// <summary>
        /// Keeps only digits and dots, in their original order. Example: "v2.51 (build 7)" gives
        /// "2.517", because digits from every part of the string are kept. A null string throws
        /// when enumerated.
        /// </summary>
        internal static string ExtractNumbers(String s)
        {
            String n = "";

            foreach (char c in s)
            {
                if (c == '.' || (c >= '0' && c <= '9'))
                    n += c;
            }

            return n;
        }

        /// <summary>
        /// Generates settings files for controllers defined in a show folder. When controllersJSON
        /// is non-empty, it also writes a controllers file listing the controllers that were
        /// generated. The networks and rgbeffects XML files must both exist in the folder, or 2 is
        /// returned before any parsing.
        /// </summary>
        internal static int Generate(String directory, String xlights, String ip, String controllersJSON)
        {
            int res = 0;

            Console.WriteLine("");
            Console.WriteLine("********************************************************************************************************");
            Console.WriteLine("Generation of configurations from xLights is very limited at this time.");
            Console.WriteLine("    You must use the visualiser with auto layout models and auto size.");
            Console.WriteLine("    Not all models are supported yet.");
            Console.WriteLine("");
            Console.WriteLine("    If you let us know things that are causing issues we will if time permits try to address the issues.");
            Console.WriteLine("********************************************************************************************************");
            Console.WriteLine("");

            // Collects entries for the optional controllers file; an entry is added only after its
            // settings file was generated successfully.
            Controllers cs = new Controllers();

            if (!File.Exists(xlights + "\\xlights_networks.xml") || !File.Exists(xlights + "\\xlights_rgbeffects.xml"))
            {
                AnsiConsole.MarkupLine("[red]xLights show folder " + xlights + " is missing networks or rgbeffects files.[/]");
                return 2;
            }

            xLightsNetworks nw = new xLightsNetworks(xlights + "\\xlights_networks.xml");
            xLightsRGBEffects rgbeffects = new xLightsRGBEffects(xlights + "\\xlights_rgbeffects.xml", nw);
           
            // An empty ip generates every supported controller that has an address. Controllers
            // without an address, or of an unsupported type, are listed and skipped without
            // affecting the result.
            if (ip == "")
            {
                foreach (xLightsNetworks.Controller c in nw.controllers)
                {
                    if (c.IsSupported() && c.ip != "")
                    {
                        res = Math.Max(GenerateController(directory, c, rgbeffects), res);
                        // res is the running maximum, so after the first failure later controllers
                        // are still generated but none is added to cs, and the controllers file
                        // below is skipped.
                        if (res == 0)
                        {
                            cs.Add(c.ip, c.GetGeneration(), c.GetPorts(),c.fppProxy);
                        }
                    }
                    else if (c.ip == "")
                    {
                        AnsiConsole.MarkupLine("[blue]Skipping controller with no IP address " + c.name + " : " + c.description + ".[/]");
                    }
                    else
                    {
                        AnsiConsole.MarkupLine("[blue]Skipping unsupported controller " + c.name + " : " + c.ip + " : " + c.description + ".[/]");
                    }
                }
            }
            else
            {
                // A single IP must match a controller in the networks file; if none matches,
                // nothing is generated and 2 is returned.
                xLightsNetworks.Controller c = nw.FindControllerUsingIP(ip);

                if (c == null)
                {
                    AnsiConsole.MarkupLine("[red]Controller " + ip + " not found in xLights.[/]");
                    return 2;
                }

                res = GenerateController(directory, c, rgbeffects);

                if (res == 0 && controllersJSON != "")
                {
                    cs.Add(c.ip, c.GetGeneration(), c.GetPorts(),c.fppProxy);
                }
            }
            // The controllers file is written only when every generation step succeeded. It is
            // serialized from cs with System.Text.Json, written out, and echoed with markup
            // escaped so the JSON brackets print literally.
            if (res == 0 && controllersJSON != "")
            {
                String text = string.Empty;
                try
                {
                    text = System.Text.Json.JsonSerializer.Serialize(cs);
                }
                catch (Exception e)
                {
                    AnsiConsole.MarkupLine("[red]    Error creating JSON. " + e.Message + ".[/]");
                    res = 2;
                }

                if (res == 0)
                {
                    try
                    {
                        AnsiConsole.MarkupLine("[blue]Writing file " + controllersJSON + ". Current directory " + Environment.CurrentDirectory + "[/]");
                        File.WriteAllText(controllersJSON, text);
                        AnsiConsole.Markup("[blue]" + text.EscapeMarkup() + "[/]");
                    }
                    catch (Exception e)
                    {
                        AnsiConsole.MarkupLine("[red]Failed to write " + controllersJSON + " " + e.Message + "[/]");
                        res = 2;
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Builds one controller's settings object from its port data and saves it as
        /// &lt;directory&gt;\&lt;ip&gt;_settings.xml for generation 3, or as _settings.json for
        /// generations 4 and 5. PrepareForGenerate runs first with the effects data, before any
        /// port, universe or channel value is read. Any other generation returns 1.
        /// </summary>
        private static int GenerateController(String directory, xLightsNetworks.Controller c, xLightsRGBEffects rgbeffects)
        {
            int res = 0;

            c.PrepareForGenerate(rgbeffects);

            if (c.GetGeneration() == 3)
            {
                AnsiConsole.MarkupLine("[blue]Generating " + directory + "\\" + c.ip + "_settings.xml.[/]");
                FalconV3 f = new FalconV3();

                // For DDP input the controller's keep-channel-numbers flag is passed; for any
                // other protocol, true is passed.
                f.SetInputs(c.GetUniverseCount(), c.GetProtocol(), c.GetFirstUniverse(), c.GetChannelsPerUniverse(), c.firstChannel, c.GetProtocol() == InputProtocol.DDP ? c.IsKeepChannelNumbers() : true);
                // Rounds the highest used port up to a supported board size. On 16-port boards, up
                // to 16 gives 16, 17 to 32 gives 32, and anything higher gives 48, so a
                // maxUsedPort of 20 gives 32. On 4-port boards, up to 4 gives 4 and anything else
                // gives 12. Every other board gets 48.
                int ports = c.maxUsedPort;

                if (c.GetPorts() == 16)
                {
                    if (ports <= 16)
                        ports = 16;
                    else if (ports <= 32)
                        ports = 32;
                    else
                        ports = 48;
                }
                else if (c.GetPorts() == 4)
                {
                    if (ports <= 4)
                        ports = 4;
                    else
                        ports = 12;
                }
                else
                {
                    ports = 48;
                }

                // Ports whose number is not below the rounded count are left out of the file; with
                // 16 ports, a port numbered 16 or higher is skipped. Start channels are offset by
                // the controller's firstChannel.
                foreach (xLightsNetworks.Controller.Port p in c.ports)
                {
                    if (p.port < ports)
                    {
                        f.AddString(p.port, p.remote, p.str, p.protocol, p.name,
                            p.nodes, c.firstChannel + p.startChannel, p.group, p.zigzag, p.gamma, p.brightness,
                            p.reverse, p.blank, p.colourOrder, p.startNulls, p.endNulls, p.modelCount);
                    }
                }
                // Serial ports are added without the port-count filter.
                foreach (xLightsNetworks.Controller.Port p in c.serialPorts)
                {
                    f.AddSerial(p.port, p.startChannel, p.serialProtocol);
                }

                f.Save(directory + "\\" + c.ip + "_settings.xml");
            }
            else if (c.GetGeneration() == 4 || c.GetGeneration() == 5)
            {
                AnsiConsole.MarkupLine("[blue]Generating " + directory + "\\" + c.ip + "_settings.json.[/]");
                // V4 rounding adds two intermediate sizes, decided by IsPortsNToMSR. A maxUsedPort
                // of 20 gives 24 when that check passes for ports 17 to 24, otherwise 32; a value
                // of 36 gives 40 or 48 in the same way for ports 33 to 40. Boards that are not
                // 16-port always get 48.
                int ports = c.maxUsedPort;

                if (c.GetPorts() == 16)
                {
                    if (ports <= 16)
                        ports = 16;
                    else if (ports <= 24)
                    {
                        if (c.IsPortsNToMSR(17, 24))
                            ports = 24;
                        else
                            ports = 32;
                    }
                    else if (ports <= 32)
                        ports = 32;
                    else if (ports <= 40)
                    {
                        if (c.IsPortsNToMSR(33, 40))
                            ports = 40;
                        else
                            ports = 48;
                    }
                    else
                        ports = 48;
                }
                else
                {
                    ports = 48;
                }

                FalconV4 f = new FalconV4();

                // The board mode is set from the physical port count and the rounded count before
                // any inputs or strings are added.
                f.UpdateBoardMode(c.GetPorts(), ports, c);

                f.SetInputs(c.GetUniverseCount(), c.GetProtocol(), c.GetFirstUniverse(), c.GetChannelsPerUniverse(), c.firstChannel, c.IsKeepChannelNumbers());
                foreach (xLightsNetworks.Controller.Port p in c.ports)
                {
                    if (p.port < ports)
                    {
                        // A port with no models is written with a node count of 0 instead of its
                        // nodes value.
                        f.AddString(p.port, p.remote, p.str, p.protocol, p.name,
                            p.modelCount == 0 ? 0 : p.nodes, c.firstChannel + p.startChannel, p.group, p.zigzag, p.gamma, p.brightness,
                            p.reverse, p.blank, p.colourOrder, p.startNulls, p.endNulls, p.modelCount);
                    }
                }
                foreach (xLightsNetworks.Controller.Port p in c.serialPorts)
                {
                    f.AddSerial(p.port, p.startChannel, p.serialProtocol);
                }

                f.Save(directory + "\\" + c.ip + "_settings.json");
            }
            else
            {
                AnsiConsole.MarkupLine("[red]Unsupported controller generation " + c.model + ".[/]");
                res = 1;
            }

            return res;
        }

        /// <summary>
        /// Start gate for threaded sends. It is created unsignalled, closed again by SetupSync, and
        /// opened by ReleaseSync so that every waiting DoSendFile thread proceeds together.
        /// </summary>
        static ManualResetEvent sync = new ManualResetEvent(false);
        /// <summary>
        /// Guards syncResult, which every sending thread updates.
        /// </summary>
        static Mutex syncResultMutex = new Mutex();
        /// <summary>
        /// Highest result code reported by any DoSendFile call since the last reset.
        /// </summary>
        static int syncResult = 0;

        internal static void ResetSyncResult()
        {
            syncResultMutex.WaitOne();
            syncResult = 0;
            syncResultMutex.ReleaseMutex();
        }

        internal static int GetSyncResult()
        {
            int res = 0;
            syncResultMutex.WaitOne();
            res = syncResult;
            syncResultMutex.ReleaseMutex();
            return res;
        }

        /// <summary>
        /// Keeps the maximum rather than the latest value, so a failure of 2 is not overwritten by
        /// a later success of 0. Example: calls with 1, 0 and 2 leave 2.
        /// </summary>
        internal static void SetSyncResult(int res)
        {
            syncResultMutex.WaitOne();
            if (res > syncResult)
                syncResult = res;
            syncResultMutex.ReleaseMutex();
        }

        /// <summary>
        /// Must run before the sender threads start: it closes the gate and clears the shared
        /// result.
        /// </summary>
        internal static void SetupSync()
        {
            sync.Reset();
            ResetSyncResult();
        }
        internal static void ReleaseSync()
        {
            sync.Set();
        }

        /// <summary>
        /// Blocks until ReleaseSync is called. The ManualResetEvent stays set afterwards, so
        /// threads that arrive later pass straight through.
        /// </summary>
        internal static void WaitSync()
        {
            sync.WaitOne();
        }     
        
        /// <summary>
        /// Opens the file separately from the upload stream and reads its first eight bytes to
        /// choose the firmware endpoint.
        /// </summary>
        private static bool IsSRFL3(String file)
        {
            using BinaryReader br = new BinaryReader(File.OpenRead(file));
            byte[] header = br.ReadBytes(4);

            // Smart-receiver firmware is told apart by the "FALC" magic followed by a
            // little-endian 32-bit value read from offset 4. A file shorter than 8 bytes throws
            // here, and so does one shorter than 4, from the header index.
            return header[0] == 'F' && header[1] == 'A' && header[2] == 'L' && header[3] == 'C' && br.ReadUInt32() == 0xfc;
        }

        /// <summary>
        /// Sends one file to one controller by multipart POST. Generations 2 and 3, unknown
        /// generations and offline controllers give 1. A failed Augment or a file that can't be
        /// opened gives 2. An HTTP error status or exception gives 1. With sync true, the POST
        /// waits at the shared gate so that all threads start uploading together.
        /// </summary>
        private static int DoSendFile(String file, String ip, int generation, Boolean trace, Boolean sync, String fpp)
        {
            int res = 0;

            AnsiConsole.MarkupLine("[blue]Sending " + file + " to " + ip + ".[/]");

            FalconController c = new FalconController(ip, "", "", "", fpp);
            if (!c.Augment(trace))
            {
                AnsiConsole.MarkupLine("[red]    Skipping controller " + ip + ".[/]");
                SetSyncResult(2);
                return 2;
            }

            if (generation == -1)
            {
                generation = c.Generation();
            }
            else
            {
                int g = c.Generation();
                if (g != generation)
                {
                    AnsiConsole.MarkupLine("[yellow]    generation in controllers file did not match the controller. Overriding " + generation + " to " + g + ".[/]");
                    generation = g;
                }
            }

            if (generation == 2)
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 1;
            }
            else if (generation == 3)
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 1;
            }
            else if (generation == 4 || generation == 5)
            {
                // The 5-second status probe runs before the 120-second upload client is created,
                // so an unreachable controller is reported quickly.
                if (IsOnline(ip, fpp))
                {
                    using (HttpClient client = new HttpClient())
                    {
                        client.Timeout = TimeSpan.FromSeconds(120);

                        using MultipartFormDataContent form = new MultipartFormDataContent("----MyBoundary123");
                        // Remove the quotes around the boundary parameter.
                        NameValueHeaderValue h = form.Headers.ContentType.Parameters.First(o => o.Name == "boundary");
                        h.Value = h.Value.Replace("\"", string.Empty);
                        // The stream is handed to StreamContent inside form; disposing form at the
                        // end of its using block disposes that content and, with it, the file
                        // stream.
                        FileStream fs = null;
                        try
                        {
                            fs = File.OpenRead(file);                            
                        }
                        catch (Exception ex)
                        {
                            AnsiConsole.MarkupLine("[red]    Unable to read file " + file + ". " + ex.Message + "[/]");
                            SetSyncResult(2);
                            return 2;
                        }
                        StreamContent content = new StreamContent(fs);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        FileInfo f = new FileInfo(file);
                        // The file name is wrapped in quotes by hand for the form-data
                        // disposition.
                        form.Add(content, "file", "\"" + f.Name + "\"");

                        try
                        {
                            HttpResponseMessage response = null;


                            // The gate is waited on only after the form is fully built, so thread
                            // start-up and file opening happen before the release and the POSTs go
                            // out as close together as possible.
                            if (sync)
                            {
                                WaitSync();
                            }

                            // A .fl3 ending, compared lower-cased, selects a firmware endpoint,
                            // with IsSRFL3 choosing between sendsrfw.cgi and sendfw.cgi; any other
                            // file goes to upload.cgi. When fpp is non-empty, each request is
                            // routed through /proxy/<ip>/ on the fpp host.
                            if (file.ToLower().EndsWith(".fl3"))
                            {
                                if (IsSRFL3(file))
                                {
                                    AnsiConsole.MarkupLine("[blue]    Smart receiver firmware.[/]");
                                    if (fpp == "")
                                    {
                                        response = client.PostAsync("http://" + ip + "/sendsrfw.cgi", form).Result;
                                    }
                                    else
                                    {
                                        response = client.PostAsync("http://" + fpp + "/proxy/" + ip + "/sendsrfw.cgi", form).Result;
                                    }
                                }
                                else
                                {
                                    AnsiConsole.MarkupLine("[blue]    Controller firmware.[/]");
                                    if (fpp == "")
                                    {
                                        response = client.PostAsync("http://" + ip + "/sendfw.cgi", form).Result;
                                    }
                                    else
                                    {
                                        response = client.PostAsync("http://" + fpp + "/proxy/" + ip + "/sendfw.cgi", form).Result;
                                    }
                                }
                            }
                            else
                            {
                                AnsiConsole.MarkupLine("[blue]    Sequence or data.[/]");
                                if (fpp == "")
                                {
                                    response = client.PostAsync("http://" + ip + "/upload.cgi", form).Result;
                                }
                                else
                                {
                                    response = client.PostAsync("http://" + fpp + "/proxy/" + ip + "/upload.cgi", form).Result;
                                }
                            }
                            // A non-success HTTP status records 1 in the shared result and returns
                            // 1.
                            if (!response.IsSuccessStatusCode)
                            {
                                AnsiConsole.MarkupLine("[yellow]    Failed to send file " + file + " to " + ip + " : " + response.StatusCode + ".[/]");
                                SetSyncResult(1);
                                return 1;
                            }
                        }
                        catch (HttpRequestException ex)
                        {
                            AnsiConsole.MarkupLine("[yellow]    Failed to send file " + file + " to " + ip + " : " + ex.Message + ".[/]");
                            SetSyncResult(1);
                            return 1;
                        }
                        catch (TaskCanceledException ex)
                        {
                            AnsiConsole.MarkupLine("[yellow]    Failed to send file - Timeout" + file + " to " + ip + " : " + ex.Message + ".[/]");
                            SetSyncResult(1);
                            return 1;
                        }
                        catch (Exception ex)
                        {
                            AnsiConsole.MarkupLine("[yellow]    Failed to send file " + file + " to " + ip + " : " + ex.Message + ".[/]");
                            SetSyncResult(1);
                            return 1;
                        }

                        AnsiConsole.MarkupLine("[green]       Sent to " + ip + ".[/]");
                    }
                }
                else
                {
                    AnsiConsole.MarkupLine("[yellow]    Controller does not appear to be online: " + ip + ".[/]");
                    res = 1;
                }
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 1;
            }

            // Every exit path feeds the shared result, which the threaded caller reports.
            SetSyncResult(res);
            return res;
        }

        /// <summary>
        /// Sends one file to several controllers at once. With more than one IP, each controller
        /// gets its own thread running DoSendFile with sync true, and the gate opens only after all
        /// threads have started. All threads are then joined, and the combined result is the shared
        /// maximum; the threads' own return values are discarded. A single IP runs inline without
        /// the gate, and an empty list returns 2. The three arrays are indexed in step and must be
        /// at least as long as ips.
        /// </summary>
        internal static int SendFile(String file, String[] ips, int[] generations, Boolean trace, String[] fpps)
        {
            if (ips.Count() > 1)
            {
                SetupSync();
                List<Thread> threads = new List<Thread>();

                for (int i = 0; i < ips.Count(); i++)
                {
                    // Copies taken inside the loop body give each lambda its own ip, gen and fpp;
                    // capturing i instead would let threads read values already changed by later
                    // iterations.
                    String ip = ips[i];
                    int gen = generations[i];
                    String fpp = fpps[i];

                    Thread t = new Thread(() => DoSendFile(file, ip, gen, trace, true, fpp));
                    threads.Add(t);
                    t.Start();
                }

                // Released only after every thread has been started, so no thread can post before
                // the whole set is ready.
                ReleaseSync();

                foreach (Thread t in threads)
                {
                    t.Join();
                }
               
                return GetSyncResult();
            }
            else if (ips.Count() == 1)
            {
                return DoSendFile(file, ips[0], generations[0], trace, false, fpps[0]);
            }

            return 2;
        }
        /// <summary>
        /// With a non-empty ip, the file goes to that controller without threads. Otherwise the
        /// controllers file is read, and its IPs, generations and resolved proxies are appended one
        /// slot per controller to the three arrays, which are passed to the threaded overload.
        /// Exceptions from ReadControllers are not caught in this method.
        /// </summary>
        internal static int SendFile(String file, String ip, String controllers, Boolean trace, String fpp)
        {
            int res = 0;

            if (ip != null && ip != "")
            {
                res = Math.Max(DoSendFile(file, ip, -1, trace, false, fpp), res);
            }
            else
            {
                String[] ips = new String[0];
                int[] generations = new int[0];
                String[] fpps = new String[0];

                Controllers cs = ReadControllers(controllers);

                foreach (Controller c in cs.controllers)
                {
                    Array.Resize(ref ips, ips.Length + 1);
                    Array.Resize(ref generations, generations.Length + 1);
                    Array.Resize(ref fpps, fpps.Length + 1);
                    ips[ips.Length - 1] = c.ip;
                    generations[generations.Length - 1] = c.generation;
                    fpps[fpps.Length - 1] = c.GetFPP(fpp, cs.fpp);
                }

                res = SendFile(file, ips, generations, trace, fpps);
            }
            return res;
        }

        /// <summary>
        /// Reads and deserializes the controllers JSON, rethrowing read and parse failures as
        /// ApplicationException messages that name the file. A file holding JSON null deserializes
        /// to null, which among the callers here only the Download wrapper tests for.
        /// </summary>
        internal static Controllers ReadControllers(String file)
        {
            String text = String.Empty;
            try
            {
                text = File.ReadAllText(file);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error reading controllers file. " + file + ". " + ex.Message + ". Current folder " + Environment.CurrentDirectory);
            }

            try
            {
                return JsonSerializer.Deserialize<Controllers>(text);
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Error parsing controllers file. " + file + ". " + ex.Message + ".");
            }
        }

        /// <summary>
        /// Saves one controller's current settings to &lt;directory&gt;\&lt;ip&gt;_settings.xml for
        /// generation 3, or to _settings.json for generations 4 and 5, using the same generation
        /// detection as Upload. Returns 1 for generation 2 or unknown generations, and 2 for
        /// download, parse or write failures.
        /// </summary>
        internal static int Download(String directory, String ip, int generation, bool trace, String fpp)
        {
            int res = 0;

            AnsiConsole.MarkupLine("[blue]Downloading " + ip + ".[/]");

            FalconController c = new FalconController(ip, "", "", "", fpp);
            if (!c.Augment(trace))
            {
                AnsiConsole.MarkupLine("[red]    Skipping controller " + ip + ".[/]");
                return 2;
            }

            if (generation == -1)
            {
                generation = c.Generation();
            }
            else
            {
                int g = c.Generation();
                if (g != generation)
                {
                    AnsiConsole.MarkupLine("[yellow]    generation in controllers file did not match the controller. Overriding " + generation + " to " + g + ".[/]");
                    generation = g;
                }
            }

            if (generation == 2)
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 1;
            }
            else if (generation == 3)
            {
                // V3 settings are the raw settings.xml page, fetched directly or through the proxy
                // path; a null or empty reply counts as a failure.
                String settings;
                if (fpp == "")
                {
                    settings = FalconController.GetWebPage(trace, "http://" + ip + "/settings.xml");
                }
                else
                {
                    settings = FalconController.GetWebPage(trace, "http://" + fpp + "/proxy/" + ip + "/settings.xml");
                }
                if (settings == null || settings == "")
                {
                    AnsiConsole.MarkupLine("[yellow]    Unable to download settings.xml from " + ip + ".[/]");
                    return 2;
                }

                String filename = directory + (directory != "" ? "\\" : "") + ip + "_settings.xml";
                try
                {
                    AnsiConsole.MarkupLine("[blue]    Writing file " + filename + ". Current directory " + Environment.CurrentDirectory + "[/]");
                    File.WriteAllText(filename, settings);
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine("[red]    Error creating " + filename + ". " + ex.Message + ". Current folder " + Environment.CurrentDirectory + "[/]");
                    return 2;
                }
            }
            else if (generation == 4  || generation == 5)
            {
                // V4 settings are assembled by hand from five API queries into one JSON object:
                // {"C":<ST P>,"I":[{"A":<IN A>}],"SC":[{"A":<SC A>}],"S":[{"A":<SP
                // A>}],"P":[{"A":<IP A>}]}. The opening brace here and the closing brace appended
                // after the try complete it.
                String settings = "{";
                try
                {
                    JsonObject json = new JsonObject();

                    // The ST reply must contain P and P.A; otherwise an ApplicationException
                    // carrying the raw reply is thrown and the method returns 2.
                    String responseJson = FalconV4.CallAPI(trace, ip, "Q", "ST", "{}", 0, 0, 0, fpp);
                    JsonNode? jsonNode = JsonNode.Parse(responseJson);
                    if (jsonNode != null && jsonNode["P"] != null && jsonNode["P"]["A"] != null)
                    {
                        // The WP value in the reply is overwritten with asterisks before it is
                        // copied, so the saved file does not contain what the controller returned
                        // for it.
                        jsonNode["P"]["WP"] = "********";
                        settings = settings + "\"C\":" + jsonNode["P"].ToString();
                        // The later replies are not null-checked, so a bad reply throws and
                        // ends up at the catch below with result 2.
                        jsonNode = JsonNode.Parse(FalconV4.CallAPI(trace, ip, "Q", "IN", "{}", 0, 0, 0, fpp));
                        settings = settings + ",\"I\":[" + "{\"A\":" + jsonNode["P"]["A"].ToString();
                        jsonNode = JsonNode.Parse(FalconV4.CallAPI(trace, ip, "Q", "SC", "{}", 0, 0, 0, fpp));
                        settings = settings + "}],\"SC\":[" + "{\"A\":" + jsonNode["P"]["A"].ToString();
                        jsonNode = JsonNode.Parse(FalconV4.CallAPI(trace, ip, "Q", "SP", "{}", 0, 0, 0, fpp));
                        settings = settings + "}],\"S\":[" + "{\"A\":" + jsonNode["P"]["A"].ToString();
                        // The final IP reply is kept as text so that it can be included in the
                        // error if P.A is missing.
                        String response = FalconV4.CallAPI(trace, ip, "Q", "IP", "{}", 0, 0, 0, fpp);
                        jsonNode = JsonNode.Parse(response);
                        if (jsonNode != null && jsonNode["P"] != null && jsonNode["P"]["A"] != null)
                        {
                            settings = settings + "}],\"P\":[" + "{\"A\":" + jsonNode["P"]["A"].ToString();
                            settings += "}]";
                        }
                        else
                        {
                            throw new ApplicationException("Unable to parse JSON: " + response);
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Unable to parse: " + responseJson);
                    }
                }
                catch (Exception ex)
                {
                    // The message may contain raw controller JSON, so it is escaped before being
                    // wrapped in markup.
                    AnsiConsole.MarkupLine("[red]    " + ex.Message.EscapeMarkup() + "[/]");
                    return 2;
                }

                settings += "}";

                String filename = directory + (directory != "" ? "\\" : "") + ip + "_settings.json";
                try
                {
                    AnsiConsole.MarkupLine("[blue]    Writing file " + filename + ". Current directory " + Environment.CurrentDirectory + "[/]");
                    File.WriteAllText(filename, settings);
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine("[red]    Error creating " + filename + ". " + ex.Message + ". Current folder " + Environment.CurrentDirectory + "[/]");
                    return 2;
                }
            }
            else
            {
                AnsiConsole.MarkupLine("[yellow]    Unsupported generation " + ip + " : " + generation + ".[/]");
                res = 1;
            }

            return res;
        }

        /// <summary>
        /// Download wrapper: handles one controller when ip is non-empty, otherwise every
        /// controller from the file with its stored generation and resolved proxy. A null
        /// deserialization is turned into an error and returns 2.
        /// </summary>
        internal static int Download(String directory, String ip, String controllers, Boolean trace, String fpp)
        {
            int res = 0;

            if (ip != null && ip != "")
            {
                res = Math.Max(Download(directory, ip, -1, trace, fpp), res);
            }
            else
            {
                try
                {
                    Controllers cs = ReadControllers(controllers);
                    if (cs != null)
                    {
                        foreach (Controller c in cs.controllers)
                        {
                            res = Math.Max(Download(directory, c.ip, c.generation, trace, c.GetFPP(fpp, cs.fpp)), res);
                        }
                    }
                    else
                    {
                        throw new ApplicationException("Unable to read controllers.");
                    }
                }
                catch (Exception ex)
                {
                    AnsiConsole.MarkupLine("[red]" + ex.Message + "[/]");
                    return 2;
                }
            }
            return res;
        }

        /// <summary>
        /// Reads bytes from pos as single-byte characters until a zero byte or the end of the
        /// array, whichever comes first. Example: bytes 'A','B',0,'C' read from 0 give "AB". A pos
        /// at or past the end gives "".
        /// </summary>
        static String ExtractString(byte[] bytes, int pos)
        {
            String text = "";
            while (pos < bytes.Length)
            {
                if (bytes[pos] == 0)
                {
                    return text;
                }
                text += ((char)bytes[pos]).ToString();
                pos++;
            }

            return text;
        }

        /// <summary>
        /// Reads a big-endian 16-bit value. Example: bytes 0x01, 0x2C give 0x012C, which is 300. If
        /// only the high byte lies inside the array, it is returned shifted (0x01 alone gives 256);
        /// a pos outside the array gives 0.
        /// </summary>
        static UInt16 ExtractU16(byte[] bytes, int pos)
        {
            UInt16 v = 0;

            if (pos < bytes.Length)
            {
                v += (UInt16)(bytes[pos] << 8);
                pos++;
                if (pos < bytes.Length)
                {
                    v += bytes[pos];
                }
            }

            return v;
        }

        /// <summary>
        /// Broadcasts a discovery request from one local IPv4 address and collects replies for two
        /// seconds. It returns a FalconController for each accepted reply whose decoded type name
        /// is not "Unknown", reading the address from bytes 32 to 35, the firmware from offset 12
        /// and the name from offset 40.
        /// </summary>
        static List<FalconController> DiscoverUsingZCPP(System.Net.IPAddress ip)
        {
            List<FalconController> cs = new List<FalconController>();

            AnsiConsole.MarkupLine("[cyan]Probing " + ip + " using ZCPP Discovery.[/]");

            // Only the first 8 bytes of the buffer are sent.
            byte[] toSend = new byte[512];
            toSend[0] = (byte)'Z';
            toSend[1] = (byte)'C';
            toSend[2] = (byte)'P';
            toSend[3] = (byte)'P';
            toSend[4] = 0;

            toSend[5] = 0;

            using UdpClient client = new UdpClient(new IPEndPoint(ip, 0));
            IPEndPoint broadcastEndpoint = new IPEndPoint(System.Net.IPAddress.Parse("255.255.255.255"), 30005);
            client.Send(toSend, 8, broadcastEndpoint);

            DateTime start = DateTime.Now;

            // The loop runs for at least two seconds and then keeps going while datagrams are
            // still queued, so a late burst is drained. Receive is only called when Available is
            // non-zero, so it does not block here.
            while ((DateTime.Now - start).TotalSeconds < 2 || client.Available > 0)
            {
                if (client.Available > 0)
                {
                    System.Net.IPEndPoint? remoteEndPoint = null;
                    Byte[]? receivedData = client.Receive(ref remoteEndPoint);

                    if (receivedData != null && receivedData.Length > 10 && 
                        receivedData[0] == (byte)'Z' && receivedData[1] == (byte)'C' &&
                        receivedData[2] == (byte)'P' && receivedData[3] == (byte)'P' &&
                        receivedData[4] == 1 && ExtractU16(receivedData, 8) == 0)
                    {

                        UInt16 CT = ExtractU16(receivedData, 10);
                        String EIP = receivedData[32].ToString() + "." + receivedData[33].ToString() + "." + receivedData[34].ToString() + "." + receivedData[35].ToString();
                        String name = ExtractString(receivedData, 40);
                        String firmware = ExtractString(receivedData, 12);
                        // The model name comes from the type code at offset 10, through DecodeCT
                        // and TypeName. Replies that map to "Unknown" are printed but not
                        // returned.
                        String model = FalconController.TypeName(FalconController.DecodeCT(CT));

                        AnsiConsole.MarkupLine("[cyan]   " + EIP + "[/]");

                        if (model != "Unknown")
                        {
                            FalconController c = new FalconController(EIP, name, firmware, model, "");
                            cs.Add(c);
                        }
                    }
                }
            }

            client.Close();

            return cs;
        }

        /// <summary>
        /// Same shape as the ZCPP probe: binds to the local address on port 32320, joins a
        /// multicast group, broadcasts a 207-byte request and collects replies for two seconds. A
        /// reply is accepted when it is over 100 bytes, starts with the header shown and has byte 4
        /// equal to 4. The address comes from bytes 15 to 18, the hostname from 19, the version
        /// from 84 and the model from 125.
        /// </summary>
        static List<FalconController> DiscoverUsingFPP(System.Net.IPAddress ip)
        {
            List<FalconController> cs = new List<FalconController>();

            AnsiConsole.MarkupLine("[cyan]Probing " + ip + " using FPP Discovery.[/]");

            byte[] toSend = new byte[512];
            toSend[0] = (byte)'F';
            toSend[1] = (byte)'P';
            toSend[2] = (byte)'P';
            toSend[3] = (byte)'D';

            toSend[4] = 4; // version 4
            toSend[5] = 200; // discovery packet

            toSend[7] = 2;

            // cmdLen and cmd are written as big-endian pairs into bytes 10 to 13, giving 0x00,0x01
            // and 0x00,0x00.
            int cmdLen = 1;
            int cmd = 0;

            toSend[8] = 0x1;
            toSend[9] = 0xc0;
            toSend[10] = (byte)((cmdLen >> 8) & 0xFF);
            toSend[11] = (byte)(cmdLen & 0xFF);
            toSend[12] = (byte)((cmd >> 8) & 0xFF);
            toSend[13] = (byte)(cmd & 0xFF);
            toSend[14] = 0x00;
            toSend[15] = 0x00;
            toSend[16] = 0x00;
            toSend[17] = 0x00;
            toSend[18] = 0x00;


            toSend[84] = (byte)'F';
            toSend[85] = (byte)'M';
            toSend[86] = (byte)'G';
            toSend[87] = (byte)'R';

            using UdpClient client = new UdpClient(new IPEndPoint(ip, 32320)); //bind to the receiving ip and port
            client.JoinMulticastGroup(System.Net.IPAddress.Parse("239.70.80.80"));
            IPEndPoint broadcastEndpoint = new IPEndPoint(System.Net.IPAddress.Parse("255.255.255.255"), 32320);
            client.Send(toSend, 207, broadcastEndpoint); //forward to this IPEndPoint

            DateTime start = DateTime.Now;

            while ((DateTime.Now - start).TotalSeconds < 2 || client.Available > 0)
            {
                if (client.Available > 0)
                {
                    System.Net.IPEndPoint? remoteEndPoint = null;
                    Byte[]? receivedData = client.Receive(ref remoteEndPoint);

                    if (receivedData != null && receivedData.Length > 100 && receivedData[0] == (byte)'F'
                        && receivedData[1] == (byte)'P'
                        && receivedData[2] == (byte)'P'
                        && receivedData[3] == (byte)'D'
                        && receivedData[4] == 4)
                    {
                        String IP = receivedData[15].ToString() + "." + receivedData[16].ToString() + "." + receivedData[17].ToString() + "." + receivedData[18].ToString();

                        // A reply with a zeroed address is skipped. The request itself has zeros
                        // at offsets 15 to 18, so a copy of it read back on this socket is dropped
                        // here.
                        if (IP != "0.0.0.0")
                        {
                            AnsiConsole.MarkupLine("[cyan]   " + IP + "[/]");

                            String hostname = ExtractString(receivedData, 19);
                            String version = ExtractString(receivedData, 84);
                            String model = ExtractString(receivedData, 125);

                            FalconController c = new FalconController(IP, hostname, version, model, "");
                            cs.Add(c);
                        }
                    }
                }
            }

            client.Close();

            return cs;
        }

        /// <summary>
        /// Discovers controllers on every local IPv4 address, trying FPP discovery and then ZCPP on
        /// each, and writes the combined list to the controllers file. Returns false when nothing
        /// is found or the file can't be created or written, and true once it is written.
        /// </summary>
        internal static bool Discover(String controllers, Boolean trace)
        {
            List<FalconController> cs = new List<FalconController>();

            // The host's own addresses come from a DNS lookup of its host name; entries that are
            // not IPv4 are ignored.
            foreach (System.Net.IPAddress hostIP in System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList)
            {
                if (hostIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    try
                    {
                        List<FalconController> newOnes = DiscoverUsingFPP(hostIP);
                        foreach (FalconController c in newOnes)
                        {
                            c.Augment(trace);
                            // Each candidate is augmented before filtering so that IsFalcon can be
                            // tested. A controller already added under the same _IP, whether from
                            // the other method or another local address, is not added again.
                            if (cs.Find(i => i._IP == c._IP) == null && c.IsFalcon())
                            {
                                cs.Add(c);

                                AnsiConsole.MarkupLine("[cyan]       " + c.ToString() + "[/]");
                            }
                        }

                        newOnes = DiscoverUsingZCPP(hostIP);
                        foreach (FalconController c in newOnes)
                        {
                            c.Augment(trace);
                            if (cs.Find(i => i._IP == c._IP) == null && c.IsFalcon())
                            {
                                cs.Add(c);

                                AnsiConsole.MarkupLine("[cyan]       " + c.ToString() + "[/]");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception on one local address is reported and discovery moves on to
                        // the next address; controllers found earlier are kept.
                        AnsiConsole.MarkupLine("[yellow]    Error discovering using network " + hostIP + ". " + ex.Message + "[/]");
                    }
                }
            }

            // An empty result leaves any existing controllers file untouched.
            if (cs.Count == 0)
            {
                AnsiConsole.MarkupLine("[yellow]    No controllers found. File creation skipped.[/]");
                return false;
            }

            // Every kept controller is augmented a second time before serialization.
            foreach (FalconController c in cs)
            {
                c.Augment(trace);
            }

            String text = string.Empty;
            try
            {
                // Serializes through the Controllers constructor that takes the discovered list;
                // the JSON written is then echoed with markup escaped.
                text = System.Text.Json.JsonSerializer.Serialize(new Controllers(cs));
            }
            catch (Exception e)
            {
                AnsiConsole.MarkupLine("[red]    Error creating JSON. " + e.Message + ".[/]");
                return false;
            }

            try
            {
                AnsiConsole.MarkupLine("[blue]Writing file " + controllers + ". Current directory " + Environment.CurrentDirectory + "[/]");
                File.WriteAllText(controllers, text);
                AnsiConsole.Markup("[blue]" + text.EscapeMarkup() + "[/]");
            }
            catch (Exception e)
            {
                AnsiConsole.MarkupLine("[red]    Error creating " + controllers + ". " + e.Message + ". Current folder " + Environment.CurrentDirectory + "[/]");
                return false;
            }

            return true;
        }
    }
}
