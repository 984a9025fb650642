/*
 * Holds a controller configuration as a tree of JSON-mapped classes, fills it by deserializing a
 * saved file or through setter calls, and then saves it, converts it to a FalconV3, or pushes it
 * to a controller over its HTTP JSON API. SetSerial and AddString read the addressing mode and the
 * input list, so SetAddressingMode and SetInputs should run before them. Upload sends the
 * configuration in sections, each a POST made through CallAPI, and stops at the first section that
 * fails. Network is separate and static: it reads the current settings and writes back a network
 * block. Results use 0 for success, 2 for failure, and 1 when there were no strings to send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FalconMgr
{
    internal class FalconV4
    {
        /// <summary>
        /// Set only by the file constructor from the path; FileInfo.DirectoryName is null for a
        /// root path, so "." stands in then.
        /// </summary>
        private string directory;
        private string baseFilename;
        /// <summary>
        /// True only after the file constructor has deserialized a non-null configuration; the
        /// parameterless constructor leaves it false.
        /// </summary>
        public bool valid { get; protected set; }

        /// <summary>
        /// Starts with every default below. The file constructor replaces it, and it becomes null
        /// when the file holds the JSON literal null, which is why Save and several Send methods
        /// test it.
        /// </summary>
        private V4Config config = new V4Config();

        public FalconV4()
        {
        }

        /// <summary>
        /// Chooses the board mode code C.B for a 16-port board from the port count actually used
        /// and from which port ranges c reports through IsPortsNToMSR. Example: 48 ports with only
        /// ports 33 to 48 reported gives 7, both ranges gives 9. With 16 board ports and any other
        /// actualPorts value, B keeps its previous value; any board other than 16 ports gets 10.
        /// </summary>
        public void UpdateBoardMode(int boardPorts, int actualPorts, xLightsNetworks.Controller c)
        {
            if(boardPorts == 16)
            {
                switch(actualPorts)
                {
                    case 16:
                        config.C.B = 0;
                        break;
                    case 24:
                        config.C.B = 1;
                        break;
                    case 32:
                        // For 32 and 40 ports only the range 17 to 32 is tested, and a true result
                        // picks the higher code of each pair.
                        if(c.IsPortsNToMSR(17, 32))
                        {
                            config.C.B = 4;
                        }
                        else
                            config.C.B = 2;
                        break;
                    case 40:
                        if (c.IsPortsNToMSR(17, 32))
                        {
                            config.C.B = 5;
                        }
                        else
                        config.C.B = 3;
                        break;
                    case 48:
                        // The combined test must come first: if either single test ran first it
                        // would also match the case where both ranges are reported.
                        if (c.IsPortsNToMSR(17, 32) && c.IsPortsNToMSR(33, 48))
                        {
                            config.C.B = 9;
                        }
                        else if (c.IsPortsNToMSR(17, 32))
                        {
                            config.C.B = 8;
                        }
                        else if (c.IsPortsNToMSR(33, 48))
                        {
                            config.C.B = 7;
                        }
                        else
                            config.C.B = 6;
                        break;
                }
            }
            else
            {
                config.C.B = 10;
            }
        }

        /// <summary>
        /// Builds from a saved JSON file. A missing or unreadable file makes File.ReadAllText
        /// throw, and that exception reaches the caller; a parse failure or a null result only
        /// prints a message and leaves valid false.
        /// </summary>
        public FalconV4(string filename, bool trace)
        {
            // Cleared first so that every early return below leaves the object marked as unusable.
            valid = false;
            FileInfo fi = new FileInfo(filename);
            baseFilename = fi.Name;
            directory = fi.DirectoryName;
            if (directory == null)
            {
                directory = ".";
            }

            // The whole file is read into memory before parsing, so trace can echo exactly what
            // was parsed.
            string jsonstring = File.ReadAllText(filename);
            if (trace)
            {
                Console.WriteLine("Read from file " + filename);
                Console.WriteLine(jsonstring);
            }

            // Try to load the file. This should work fine.
            try
            {
                // On an exception the assignment never happens, so config keeps the default
                // V4Config built by its initializer.
                config = System.Text.Json.JsonSerializer.Deserialize<V4Config>(jsonstring);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Failed to load json file: " + e.Message);
                return;
            }

            // Deserialize returns null without throwing when the text is the JSON literal null.
            if (config == null)
            {
                Console.WriteLine("Failed to load json file.");
                return;
            }
            valid = true;
        }

        /// <summary>
        /// Mode 0 is DMX and mode 1 Renard, as AddSerial and SetSerial write them; every other
        /// serial mode reads back as `INVALID`.
        /// </summary>
        private SerialProtocol GetSerialProtocol()
        {
            // The input is the sm value stored by AddSerial, SetSerial or the loaded file.
            switch(config.C.sm)
            {
                case 0:
                    return SerialProtocol.DMX;
                case 1:
                    return SerialProtocol.RENARD;
            }
            return SerialProtocol.INVALID;
        }
        /// <summary>
        /// Builds an older-format configuration from this one. The input protocol `C.O` selects the
        /// input setup: 0 copies each universe entry (E1.31 or Art-Net), while 1 and 2 declare ZCPP
        /// or DDP. Any other value adds no inputs. Inputs and strings are read only from the first
        /// group of each, and a missing group adds none.
        /// </summary>
        public FalconV3 Convert()
        {
            // Convert reads config without testing it for null, so it needs a configuration that
            // loaded.
            FalconV3 v3 = new FalconV3();

            if (config.C.O == 0) // E131
            {
                foreach (V4Config.InputItem ii in config.I.Take(1).SelectMany(i => i.A))
                {
                    // Argument order follows the FalconV3 call: universe count uc, protocol letter
                    // mapped back, first universe u, channels per universe c, then the pixel start
                    // ps.
                    v3.SetInputs(ii.uc, ii.GetProtocol(), ii.u, ii.c, config.C.ps, true);
                }
            }
            else if (config.C.O == 1) // ZCPP
            {
                // The channel count is inclusive of both ends: CS 1 and CE 1024 give 1024 - 1 + 1
                // = 1024.
                v3.SetInputProtocol(InputProtocol.ZCPP, config.C.ps, (config.C.CE - config.C.CS) + 1);
            } else if ( config.C.O == 2)
            {
                v3.SetInputProtocol(InputProtocol.DDP, config.C.ps, (config.C.CE - config.C.CS) + 1);
            }

            // Only serial port 0 is carried over, using the stored start channel and the protocol
            // decoded from sm.
            v3.AddSerial(0, config.C.ssc, GetSerialProtocol());

            foreach (V4Config.PixelStringItem psi in config.S.Take(1).SelectMany(s => s.A))
            {
                // `r` is the smart receiver and `v` the reverse flag. The model count is always 1.
                v3.AddString(psi.p, psi.r, psi.s, psi.GetProtocol(), psi.nm, psi.n, psi.sc, psi.gp, psi.z, psi.GetGamma(), psi.b, (psi.v == 1), (psi.bl == 1), psi.GetColourOrder(), psi.ns, psi.ne, 1);
            }

            return v3;
        }

        static public string CallAPI(bool trace, string ip, string T, string M, string P = "{}", int batch = 0, int E = 0, int I = 0, string fpp = "")
        {
            // Holds the first parsed reply, into which later batched replies are merged.
            JsonNode? f = null;
            // One HttpClient serves every round of the loop and is disposed when the method
            // returns or throws.
            using var httpClient = new HttpClient();
            // Batched replies loop here. The batch number starts at the given `batch` and goes up
            // by one per round. The `P.A` items of each later reply are appended to the first
            // reply, and the `F` field is replaced with the latest one. The loop ends when `F` is
            // 1, or after the first reply when `T` is "S". An empty reply or an `R` other than 200
            // throws.
            while (true)
            {
                // Rebuilt each round so that B carries the current batch number.
                string jsonstring = "{\"T\":\"" + T + "\",\"M\":\"" + M + "\",\"B\":" + batch.ToString() + ",\"E\":" + E.ToString() + ",\"I\":" + I.ToString() + ",\"P\":" + P + "}";
                if (trace)
                {
                    Console.WriteLine("        " + jsonstring);
                }
                var requestContent = new StringContent(jsonstring);
                requestContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                // Each request is preceded by a 100 ms pause, so an upload of n chunks waits at
                // least n times 100 ms.
                Thread.Sleep(100);
                HttpResponseMessage response;
                if (fpp == "")
                {
                    // Result blocks the calling thread until the POST completes; any transport
                    // failure surfaces as an exception from here.
                    response = httpClient.PostAsync("http://" + ip + "/api", requestContent).Result;
                }
                else
                {
                    response = httpClient.PostAsync("http://" + fpp + "/proxy/" + ip + "/api", requestContent).Result;
                }
                // The HTTP status code is not inspected here; success is judged from the R field
                // of the JSON body below.
                var jsonresult = response.Content.ReadAsStringAsync().Result;
                if (jsonresult != null && jsonresult != "")
                {
                    if (trace)
                    {
                        Console.WriteLine("            " + jsonresult);
                    }
                    if (f == null)
                    {
                        // Parse throws on malformed text, which ends the method with that
                        // exception.
                        f = JsonNode.Parse(jsonresult);
                    }
                    else
                    {
                        var part = JsonNode.Parse(jsonresult);
                        if (part == null)
                        {
                            throw new ApplicationException("V4 error parsing JSON response " + ip + ":" + jsonresult);
                        }
                        // When the first reply has no P.A array, later items are dropped, though F
                        // is still updated so the loop can end.
                        if (f["P"]["A"] != null)
                        {
                            var a = f["P"]["A"];
                            if (a != null)
                            {
                                // Copies, because a node that belongs to the later reply cannot
                                // be added to the first.
                                foreach (JsonNode? item in part["P"]["A"].AsArray())
                                {
                                    a.AsArray().Add(item?.DeepClone());
                                }
                            }
                        }
                        // Only P.A and F are merged, so RB and R below are always read from the
                        // first reply.
                        f["F"] = part["F"]?.DeepClone();
                    }

                    // RB equal to 1 makes the call wait 10 seconds before the status check; the
                    // reply is still returned or batching continues afterwards.
                    if ((int)f["RB"].AsValue() == 1)
                    {
                        Spectre.Console.AnsiConsole.MarkupLine("[yellow]   Controller is rebooting (10 secs).[/]");
                        Thread.Sleep(10000);
                    }

                    if ((int)f["R"].AsValue() != 200)
                    {
                        throw new ApplicationException("V4 API failed " + ip + ":" + jsonresult);
                    }
                    // For T "S" (every set command sent by this class) this returns after the
                    // first reply, so the loop's batch increment only comes into play for other
                    // request types.
                    if ((int)f["F"].AsValue() == 1 || T == "S")
                    {
                        return JsonSerializer.Serialize(f);
                    }
                }
                else
                {
                    throw new ApplicationException("V4 request to " + ip + " returned nothing.");
                }
                // Moves to the next batch, which is requested in the following round.
                batch++;
            }
        }

        /// <summary>
        /// Sets only the board mode code; see Config.SetPortCount for the thresholds.
        /// </summary>
        public void SetPortCount(int portCount)
        {
            config.SetPortCount(portCount);
        }
        /// <summary>
        /// E1.31 and Art-Net share code 0 because the protocol letter lives in each input item; any
        /// protocol not listed leaves C.O unchanged.
        /// </summary>
        public void SetInputProtocol(FalconMgr.InputProtocol protocol)
        {
            switch (protocol)
            {
                case InputProtocol.E131:
                    config.C.O = 0;
                    break;
                case InputProtocol.ARTNET:
                    config.C.O = 0;
                    break;
                case InputProtocol.ZCPP:
                    config.C.O = 1;
                    break;
                case InputProtocol.DDP:
                    config.C.O = 2;
                    break;
            }
        }
        /// <summary>
        /// Replaces all inputs with one group. Only E1.31 and Art-Net get an item describing count
        /// universes of universeSize channels from firstUniverse; ZCPP and DDP get an empty group.
        /// Must precede SetSerial and AddString, whose universe lookups walk these items.
        /// </summary>
        public void SetInputs(int count, FalconMgr.InputProtocol protocol, int firstUniverse, int universeSize, int firstChannel, bool keepChannels)
        {
            SetInputProtocol(protocol);
            // The pixel start channel ps is kept only for DDP with keepChannels; every other case
            // resets it to 0.
            if (protocol == InputProtocol.DDP && keepChannels)
            {
                config.C.ps = firstChannel;
            }
            else
            {
                config.C.ps = 0;
            }
            config.I.Clear();
            config.I.Add(new V4Config.Input());
            if (protocol == InputProtocol.E131 || protocol == InputProtocol.ARTNET)
            {
                config.I[0].A.Add(new V4Config.InputItem(protocol, count, firstUniverse, universeSize));
            }
        }
        public void SetAddressingMode(AddressingMode am)
        {
            config.C.SetAddressingMode(am);
        }
        /// <summary>
        /// Both lookups walk the current inputs; Config.SetSerial then keeps either the raw channel
        /// or the universe pair, depending on the addressing mode.
        /// </summary>
        public void SetSerial(SerialProtocol protocol, int speed, int startChannel)
        {
            int uni = config.GetUniverse(startChannel);
            int unisc = config.GetUniverseStartChannel(startChannel);

            config.C.SetSerial(protocol, speed, startChannel, uni, unisc);
        }
        public void SetBlankingTime(int bt)
        {
            config.C.SetBlankingTime(bt);
        }
        /// <summary>
        /// Empties only the first string group; the group itself stays, and a configuration without
        /// one is left alone.
        /// </summary>
        public void ClearStrings()
        {
            if (config.S.Count > 0)
            {
                config.S[0].A.Clear();
            }
        }
        /// <summary>
        /// Only port 0 is stored; other ports are ignored. Any protocol other than DMX is saved as
        /// sm 1, which GetSerialProtocol reads back as Renard.
        /// </summary>
        public void AddSerial(int port, int startChannel, SerialProtocol protocol)
        {
            if( port == 0)
            {
                config.C.ssc = startChannel;
                config.C.sm = (protocol == SerialProtocol.DMX) ? 0 : 1;
            }
        }
        /// <summary>
        /// modelCount is not stored in the configuration. The first string group is created on
        /// demand, so strings can be added after ClearStrings or to an empty configuration.
        /// </summary>
        public void AddString(int port, int smartReceiver, int stringIndex, PixelProtocol protocol, string name, int nodes, int startChannel, int group, int zigZag, float gamma, int brightness, bool reverse, bool blank, ColourOrder colourOrder, int startNulls, int endNulls, int modelCount )
        {
            if (config.S.Count == 0)
            {
                config.S.Add(new V4Config.PixelString());
            }
            // In absolute mode the universe is written as 0 and startChannel passes through
            // unchanged.
            if (config.C.GetAddressingMode() == AddressingMode.ABSOLUTE)
            {
                config.S[0].AddString(port, smartReceiver, stringIndex, protocol, name, nodes, 0, startChannel, group, zigZag, gamma, brightness, reverse, blank, colourOrder, startNulls, endNulls);

            }
            else
            {
                // In universe mode the channel is split into a universe and an offset within it by
                // walking the input items, as described at GetUniverse.
                int uni = config.GetUniverse(startChannel);
                int unisc = config.GetUniverseStartChannel(startChannel);

                config.S[0].AddString(port, smartReceiver, stringIndex, protocol, name, nodes, uni, unisc, group, zigZag, gamma, brightness, reverse, blank, colourOrder, startNulls, endNulls);
            }
        }
        /// <summary>
        /// Returns 0 after writing the whole serialized configuration to filename, or 2 when config
        /// is null or the write throws, in which case a message is printed.
        /// </summary>
        public int Save(string filename)
        {
            if (config == null)
            {
                return 2;
            }

            string jsonString = JsonSerializer.Serialize(config);
            try
            {
                StreamWriter w = new StreamWriter(filename);
                w.Write(jsonString);
                w.Close();
            }
            catch (System.Exception e)
            {
                Console.WriteLine("Failed to save json file: " + e.Message);
                return 2;
            }

            return 0;
        }
        /// <summary>
        /// Every Send method returns 0 on success and 2 when CallAPI throws, printing the failure
        /// in red. This one sends board mode B together with input protocol O and pixel start ps.
        /// </summary>
        int SendBoardMode(string ip, bool trace, string fpp)
        {
            int res = 0;
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting board mode.[/]");
            try
            {
                // Batch, batch count and item index are all 0 because the payload fits in a single
                // request.
                CallAPI(trace, ip, "S", "BM", "{\"B\":" + config.C.B.ToString() + ",\"O\":" + config.C.O.ToString() + ",\"ps\":" + config.C.ps.ToString() + "}", 0, 0, 0, fpp);
            }
            catch(Exception ex)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set board mode. " + ex.Message + "[/]");
                res = 2;
            }
            return res;
        }
        int SendAddressingMode(string ip, bool trace, string fpp)
        {
            int res = 0;
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting addressing mode.[/]");
            try
            {
                // A is 0 for absolute addressing and 1 for universe addressing, as set by
                // Config.SetAddressingMode.
                CallAPI(trace, ip, "S", "AD", "{\"A\":" + config.C.A.ToString() + "}", 0, 0, 0, fpp);
            }
            catch (Exception ex)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set addressing mode. " + ex.Message + "[/]");
                res = 2;
            }
            return res;
        }
        int SendSerial(string ip, bool trace, string fpp)
        {
            int res = 0;
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting serial configuration.[/]");
            try
            {
                // Sends serial mode, universe, start channel and rate together, so they must
                // already agree with the addressing mode chosen in Config.SetSerial.
                CallAPI(trace, ip, "S", "SE", "{\"sm\":" + config.C.sm.ToString() + ",\"su\":" + config.C.su.ToString() + 
                    ",\"ssc\":" + config.C.ssc.ToString() + ",\"sr\":" + config.C.sr.ToString() + "}", 0, 0, 0, fpp);
            }
            catch (Exception ex)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set serial configuration. " + ex.Message + "[/]");
                res = 2;
            }
            return res;
        }
        /// <summary>
        /// Sends the first schedule group two items per request; with no schedule group it only
        /// warns, and an empty group sends nothing; both return 0. Example: 5 items send three
        /// requests with I 0, 2 and 4, batch 0, 1 and 2, and E = 5 / 2 = 2 from integer division.
        /// </summary>
        int SendSchedules(string ip, bool trace, string fpp)
        {
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting schedules.[/]");
            if (config.SC.Count > 0)
            {
                int batch = 0;
                for (int i = 0; i < config.SC[0].A.Count; i += 2)
                {
                    string json = "{\"A\":[";
                    // The inner bound stops at the list end, so an odd count ends with a one-item
                    // request.
                    for (int ib = 0; ib < 2 && (i + ib) < config.SC[0].A.Count; ib++)
                    {
                        V4Config.ScheduleItem si = config.SC[0].A[i + ib];
                        // id and index are both derived from the item's position in the list,
                        // whatever the item's own index property holds.
                        json += (ib == 0 ? "" : ",") + "{\"PL\":\"" + si.PL + "\",\"ST\":\"" + si.ST + "\",\"SD\":\"" + si.SD + "\",\"ET\":\"" + si.ET + "\",\"ED\":\"" + si.ED + "\",\"P\":" + si.P.ToString() + ",\"WD\":" + si.WD.ToString() + ",\"R\":" + si.R.ToString() + ",\"id\":\"S" + (i + ib).ToString() + "\",\"index\":" + (i + ib).ToString() + "}";
                    }
                    json += "]}";
                    try
                    {
                        CallAPI(trace, ip, "S", "SC", json, batch, config.SC[0].A.Count / 2, i, fpp);
                    }
                    catch (Exception ex)
                    {
                        Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set schedules. " + ex.Message + "[/]");
                        // The first failed request stops the upload of the rest of the schedules.
                        return 2;
                    }
                    batch++;
                }
            }
            else
            {
                Spectre.Console.AnsiConsole.MarkupLine("[yellow]    No schedules to upload.[/]");
            }
            return 0;
        }
        /// <summary>
        /// Same pattern as schedules but five items per request: 12 inputs send I 0, 5 and 10 with
        /// E = 12 / 5 = 2.
        /// </summary>
        int SendInputs(string ip, bool trace, string fpp)
        {
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting inputs.[/]");
            if (config.I.Count > 0)
            {
                int batch = 0;
                for (int i = 0; i < config.I[0].A.Count; i += 5)
                {
                    string json = "{\"A\":[";
                    for (int ib = 0; ib < 5 && (i + ib) < config.I[0].A.Count; ib++)
                    {
                        V4Config.InputItem ii = config.I[0].A[i + ib];
                        json += (ib == 0 ? "" : ",") + "{\"p\":\"" + ii.p + "\",\"u\":" + ii.u.ToString() + ",\"c\":" + ii.c.ToString() + ",\"uc\":" + ii.uc.ToString() + "}";
                    }
                    json += "]}";
                    try
                    {
                        CallAPI(trace, ip, "S", "IN", json, batch, config.I[0].A.Count / 5, i, fpp);
                    }
                    catch (Exception ex)
                    {
                        Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set inputs. " + ex.Message + "[/]");
                        return 2;
                    }
                    batch++;
                }
            }
            else
            {
                Spectre.Console.AnsiConsole.MarkupLine("[yellow]    No inputs to upload.[/]");
            }
            return 0;
        }
        int SendInputPins(string ip, bool trace, string fpp)
        {
            if (config == null)
            {
                return 2;
            }
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting input pins.[/]");
            if (config.P.Count > 0)
            {
                int batch = 0;
                for (int i = 0; i < config.P[0].A.Count; i += 1)
                {
                    string json = "{\"A\":[";
                    for (int ib = 0; ib < 1 && (i + ib) < config.P[0].A.Count; ib++)
                    {
                        V4Config.InputPinItem ii = config.P[0].A[i];
                        json += (ib == 0 ? "" : ",") + "{\"a\":" + ii.a.ToString() + ",\"i1\":" + ii.i1.ToString() + ",\"i2\":" + ii.i2.ToString() + ",\"s\":\"" + ii.s + "\"}";
                    }
                    json += "]}";
                    try
                    {
                        CallAPI(trace, ip, "S", "IP", json, batch, config.P[0].A.Count / 1, i, fpp);
                    }
                    catch (Exception ex)
                    {
                        Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set input pins. " + ex.Message + "[/]");
                        return 2;
                    }
                    batch++;
                }
            }
            else
            {
                Spectre.Console.AnsiConsole.MarkupLine("[yellow]    No input pins to upload.[/]");
            }
            return 0;
        }
        /// <summary>
        /// Sends one flat object of display, time and network-sync settings from Config; string
        /// fields are quoted, numbers are not.
        /// </summary>
        int SendMiscelaneous(string ip, bool trace, string fpp)
        {
            if (config == null)
            {
                return 2;
            }
            int res = 0;
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting miscelaneous configuration.[/]");
            try
            {
                CallAPI(trace, ip, "S", "MC", "{\"DM\":" + config.C.DM.ToString() + ",\"TG\":\"" + config.C.TG + "\",\"DP\":" + config.C.DP.ToString() + 
                    ",\"SY\":\"" + config.C.SY + "\",\"PR\":\"" + config.C.PR + "\",\"BT\":" + config.C.BT.ToString() + ",\"DST\":\"" + config.C.DST + "\"" +
                    ",\"CC\":" + config.C.CC.ToString() + ",\"TZ\":" + config.C.TZ.ToString() + ",\"NT\":\"" + config.C.NT + "\"" +
                    ",\"FS\":" + config.C.FS.ToString() + ",\"BS\":" + config.C.BS.ToString() + ",\"IN\":\"" + config.C.IN + "\"" + 
                    ",\"FH\":" + config.C.FH.ToString() + ",\"DL\":" + config.C.DL.ToString() + ",\"LV\":" + config.C.LV.ToString() + 
                    ",\"DTP\":" + config.C.DTP.ToString() + ",\"SU\":\"" + config.C.SU+"\"}", 0, 0, 0, fpp);
            }
            catch (Exception ex)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set miscelaneous settings. " + ex.Message + "[/]");
                res = 2;
            }
            return res;
        }
        int SendContinuousPlaylist(string ip, bool trace, string fpp)
        {
            if (config == null)
            {
                return 2;
            }
            int res = 0;
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting continuous playlist.[/]");
            try
            {
                // CP is sent as a quoted string, so an empty value is still sent and replaces
                // whatever the controller holds.
                CallAPI(trace, ip, "S", "CP", "{\"CP\":\"" + config.C.CP + "\"}", 0, 0, 0, fpp);
            }
            catch (Exception ex)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set continuous playlist. " + ex.Message + "[/]");
                res = 2;
            }
            return res;
        }
        /// <summary>
        /// One string per request. Each request repeats addressing mode AD, board mode B and pixel
        /// start ps alongside the string, so those fields must be final before this runs. With no
        /// string group it returns 1 rather than 0, which Upload passes on without stopping.
        /// </summary>
        int SendStrings(string ip, bool trace, string fpp)
        {
            if (config == null)
            {
                return 2;
            }
            Spectre.Console.AnsiConsole.MarkupLine("[blue]   Setting strings.[/]");
            if (config.S.Count > 0)
            {
                int batch = 0;
                for (int i = 0; i < config.S[0].A.Count; i ++)
                {
                    string json = "{\"AD\":" + config.C.A.ToString() + ",\"B\":" + config.C.B.ToString() + ",\"ps\":" + config.C.ps.ToString() + ",\"A\":[";
                    for (int ib = 0; ib < 1 && (i + ib) < config.S[0].A.Count; ib++)
                    {
                        V4Config.PixelStringItem psi = config.S[0].A[i];
                        // u and sc hold either the universe and offset or 0 and the absolute
                        // channel, as AddString chose.
                        json += (ib == 0 ? "" : ",") + "{\"p\":" + psi.p.ToString() + ",\"s\":" + psi.s.ToString() + ",\"r\":" + psi.r.ToString() + ",\"v\":" + psi.v.ToString() +
                            ",\"u\":" + psi.u.ToString() + ",\"sc\":" + psi.sc.ToString() + ",\"n\":" + psi.n.ToString() + ",\"z\":" + psi.z.ToString() +
                            ",\"ns\":" + psi.ns.ToString() + ",\"ne\":" + psi.ne.ToString() + ",\"g\":" + psi.g.ToString() + ",\"o\":" + psi.o.ToString() + ",\"b\":" + psi.b.ToString() +
                            ",\"gp\":" + psi.gp.ToString() + ",\"nm\":\"" + psi.nm + "\",\"bl\":" + psi.bl.ToString() + ",\"l\":" + psi.l.ToString() + "}";
                    }
                    json += "]}";
                    try
                    {
                        CallAPI(trace, ip, "S", "SP", json, batch, config.S[0].A.Count / 1, i, fpp);
                    }
                    catch (Exception ex)
                    {
                        Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set strings. " + ex.Message + "[/]");
                        return 2;
                    }
                    batch++;
                }
            }
            else
            {
                Spectre.Console.AnsiConsole.MarkupLine("[yellow]    No strings to upload.[/]");
                return 1;
            }
            return 0;
        }
        /// <summary>
        /// Sends the sections in a fixed order: board mode, addressing mode, serial, schedules,
        /// inputs, input pins, miscellaneous, continuous playlist, strings. Math.Max keeps the
        /// worst result so far, and once any step returns 2 every later step is skipped. A result
        /// of 1 from SendStrings still lets the call finish and is returned.
        /// </summary>
        public int Upload(string ip, bool trace, string fpp)
        {
            int res = 0;
            Spectre.Console.AnsiConsole.MarkupLine("[blue]Uploading to V4 " + ip + ".[/]");
            if (res < 2)
            {
                res = Math.Max(res, SendBoardMode(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendAddressingMode(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendSerial(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendSchedules(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendInputs(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendInputPins(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendMiscelaneous(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendContinuousPlaylist(ip, trace, fpp));
            }
            if (res < 2)
            {
                res = Math.Max(res, SendStrings(ip, trace, fpp));
            }
            return res;
        }
        /// <summary>
        /// Reads the controller's current settings with a Q ST query, then writes a full network
        /// block with NE. Empty newMask, newGW and newDNS keep the current values; newIP is sent as
        /// given. Every other field is copied from the current settings except SD, which is sent as
        /// "S".
        /// </summary>
        static public int Network(string ip, string newIP, string newMask, string newGW, string newDNS, bool trace, string fpp)
        {
            string json;
            int res = 0;
            try
            {
                string jsonstring = CallAPI(trace, ip, "Q", "ST", "{}", 0, 0, 0, fpp);
                // CallAPI returns a serialized JSON document or throws, so this branch covers only
                // an empty returned string.
                if (jsonstring == "")
                {
                    Spectre.Console.AnsiConsole.MarkupLine("[red]    Unable to get controller settings for " + ip + ".[/]");
                    return 2;
                }
                var settings = JsonNode.Parse(jsonstring);
                if (settings == null)
                {
                    throw new ApplicationException("V4 error parsing JSON response " + ip + ":" + jsonstring);
                }
                if (newMask == "")
                {
                    // GetValue<string> throws when the field is absent or not a string, which
                    // lands in the catch and returns 2.
                    newMask = settings["P"]["K"].AsValue().GetValue<string>();
                }
                if (newDNS == "")
                {
                    newDNS = settings["P"]["D"].AsValue().GetValue<string>();
                }
                if (newGW == "")
                {
                    newGW = settings["P"]["G"].AsValue().GetValue<string>();
                }
// Wired fields (N, I, K, G, D) and their W-prefixed counterparts are written together, so the
// wireless values the controller reported are sent back unchanged.
json = "{\"N\":\"" + settings["P"]["N"].AsValue().GetValue<string>() + "\",\"WS\":\"" + settings["P"]["WS"].AsValue().GetValue<string>() + "\",";
json += "\"WP\":\"" + settings["P"]["WP"].AsValue().GetValue<string>() + "\",\"SD\":\"S\",";
json += "\"WSD\":\"" + settings["P"]["WSD"].AsValue().GetValue<string>() + "\",\"I\":\"" + newIP + "\",";
json += "\"WI\":\"" + settings["P"]["WI"].AsValue().GetValue<string>() + "\",";
json += "\"K\":\"" + newMask + "\",\"WK\":\"" + settings["P"]["WK"].AsValue().GetValue<string>() + "\",";
json += "\"G\":\"" + newGW + "\",\"WG\":\"" + settings["P"]["WG"].AsValue().GetValue<string>() + "\",";
json += "\"D\":\"" + newDNS + "\",\"WD\":\"" + settings["P"]["WD"].AsValue().GetValue<string>() + "\",";
json += "\"HS\":\"" + settings["P"]["HS"].AsValue().GetValue<string>() + "\",\"WE\":\"" + settings["P"]["WE"].AsValue().GetValue<string>() + "\"}";
                // T "S" makes CallAPI return after the single reply, or throw when R is not 200.
                CallAPI(trace, ip, "S", "NE", json, 0, 0, 0, fpp);
            }
            catch (Exception ex)
            {
                Spectre.Console.AnsiConsole.MarkupLine("[red]    Failed to set network. " + ex.Message + "[/]");
                res = 2;
            }
            return res;
        }
        /// <summary>
        /// Property names match the JSON keys, so they are both the file format and the API field
        /// names. Each list holds groups whose items sit in A, and the code here only ever reads or
        /// writes the first group of each list.
        /// </summary>
        public class V4Config
        {
            public Config C { get; set; } = new Config();
            public List<Input> I { get; set; } = new List<Input>();
            public List<Schedule> SC { get; set; } = new List<Schedule>();
            public List<PixelString> S { get; set; } = new List<PixelString>();
            public List<InputPin> P { get; set; } = new List<InputPin>();

            /// <summary>
            /// Mapped so that saved files round-trip it; nothing else in this class reads it.
            /// </summary>
            public class Upgrade
            {
                public int s { get; set; }
                public string v { get; set; } = "0";
                public string d { get; set; } = "";
            }
            /// <summary>
            /// Flat controller settings. The initializers are the values used when a key is absent
            /// from the JSON or when a configuration is built without a file.
            /// </summary>
            public class Config
            {
                public string NT { get; set; } = "time.google.com";
                public string DST { get; set; } = "N";
                public string IN { get; set; } = "Y";
                public string N { get; set; } = "Unnamed";
                public int BR { get; set; } = 48;
                public string V { get; set; } = "Unknown";
                public int TZ { get; set; }
                public int FW { get; set; } = 25;
                public int U { get; set; }
                public int O { get; set; }
                public int TS { get; set; }
                public int CS { get; set; }
                public int CE { get; set; }
                public int TL { get; set; }
                public int ML { get; set; }
                public string WI { get; set; } = "";
                public string WK { get; set; } = "";
                public string WG { get; set; } = "";
                public string WD { get; set; } = "";
                public string WSD { get; set; } = "D";
                public string HS { get; set; } = "N";
                public string WE { get; set; } = "N";
                public string WS { get; set; } = "";
                public string WP { get; set; } = "";
                public string CP { get; set; } = "";
                public string TG { get; set; } = "255.255.255.255";
                public int DP { get; set; } = 10000;
                public int sm { get; set; }
                public int ssc { get; set; }
                public int FT { get; set; } = 25;
                public string XT { get; set; } = "N";
                public string E10 { get; set; } = "N";
                public int T1 { get; set; }
                public int T2 { get; set; }
                public int V1 { get; set; }
                public int V2 { get; set; }
                public int PT { get; set; }
                public int UC { get; set; }
                public int A { get; set; }
                public int su { get; set; } = 1;
                public int sr { get; set; } = 250000;
                public int FN { get; set; } = 1500;
                public string C { get; set; } = "00-00-00-00-00-00";
                public int P { get; set; } = 48;
                public int S { get; set; } = 1;
                public int DM { get; set; }
                /// <summary>
                /// Board mode code; 11 stays only until UpdateBoardMode or SetPortCount assign one
                /// of their own values.
                /// </summary>
                public int B { get; set; } = 11;
                public Upgrade UG { get; set; } = new Upgrade();
                public string SD { get; set; } = "D";
                public string I { get; set; } = "";
                public string K { get; set; } = "";
                public string G { get; set; } = "";
                public string D { get; set; } = "";
                public int DL { get; set; } = 3;
                public string SY { get; set; } = "N";
                public string PR { get; set; } = "N";
                public int Z { get; set; } = 65535;
                public int BT { get; set; } = 5;
                public int LV { get; set; } = 1;
                public int DTP { get; set; } = 10;
                public string SU { get; set; } = "N";
                public int FS { get; set; } = 40;
                public int BS { get; set; } = 75;
                public int FH { get; set; } = 60;
                public int ps { get; set; }
                public int WT { get; set; }
                public int NW { get; set; }
                public string DT { get; set; } = "";
                public string TM { get; set; } = "";
                public int CC { get; set; } = 255;
                public int BS1 { get; set; } = 100;
                public int BS2 { get; set; } = 100;
                public int BS3 { get; set; } = 100;
                /// <summary>
                /// Picks the board mode from the port count: 48 gives 10, 24 gives 2, 16 or fewer
                /// gives 0.
                /// </summary>
                public void SetPortCount(int portCount)
                {
                    if (portCount > 32)
                    {
                        B = 10;
                    }
                    else if (portCount > 16)
                    {
                        B = 2;
                    }
                    else
                    {
                        B = 0;
                    }
                }
                public void SetBlankingTime(int bt)
                {
                    BT = bt;
                }
                /// <summary>
                /// Other AddressingMode values leave A unchanged.
                /// </summary>
                public void SetAddressingMode(AddressingMode am)
                {
                    switch (am)
                    {
                        case AddressingMode.UNISC:
                            A = 1;
                            break;
                        case AddressingMode.ABSOLUTE:
                            A = 0;
                            break;
                    }
                }
                /// <summary>
                /// Any A other than 0 reads as universe addressing, including values outside 0 and
                /// 1 from a loaded file.
                /// </summary>
                public AddressingMode GetAddressingMode()
                {
                    switch(A)
                    {
                        case 0:
                            return AddressingMode.ABSOLUTE;
                        case 1:
                            return AddressingMode.UNISC;
                    }
                    return AddressingMode.UNISC;
                }
                /// <summary>
                /// A protocol other than DMX or Renard leaves sm unchanged, while the rate is
                /// always replaced.
                /// </summary>
                public void SetSerial(SerialProtocol protocol, int speed, int startChannel, int uni, int unisc )
                {
                    switch(protocol)
                    {
                        case SerialProtocol.DMX:
                            sm = 0;
                            break;
                        case SerialProtocol.RENARD:
                            sm = 1;
                            break;
                    }
                    sr = speed;
                    // In absolute mode su keeps its previous value and only ssc changes.
                    if (A == 0)
                    {
                        ssc = startChannel;
                    }
                    else
                    {
                        su = uni;
                        ssc = unisc;
                    }
                }

            }
            /// <summary>
            /// One run of universes of the same protocol: p is the protocol letter, u the first
            /// universe, c the channels per universe and uc the universe count.
            /// </summary>
            public class InputItem
            {
                public string p { get; set; } = "e";
                public int u { get; set; } = 1;
                public int c { get; set; } = 512;
                public int uc { get; set; } = 16;
                /// <summary>
                /// Marked so that System.Text.Json calls this constructor while deserializing,
                /// matching parameters to properties by name.
                /// </summary>
                [System.Text.Json.Serialization.JsonConstructor]
                public InputItem(string p, int u, int c, int uc)
                {
                    this.p = p;
                    this.u = u;
                    this.c = c;
                    this.uc = uc;
                }

                public InputProtocol GetProtocol()
                {
                    if (p == "e")
                    {
                        return InputProtocol.E131;
                    }
                    if (p == "a")
                    {
                        return InputProtocol.ARTNET;
                    }
                    // Any letter other than "e" or "a" reads as INVALID, which Convert passes on
                    // to FalconV3.
                    return InputProtocol.INVALID;
                }

                /// <summary>
                /// Every protocol other than Art-Net is stored as "e", so ZCPP or DDP passed here
                /// become E1.31.
                /// </summary>
                public InputItem(InputProtocol ip, int count, int startUniverse, int channels)
                {
                    switch (ip)
                    {
                        case InputProtocol.E131:
                            p = "e";
                            break;
                        case InputProtocol.ARTNET:
                            p = "a";
                            break;
                        default:
                            p = "e";
                            break;
                    }
                    u = startUniverse;
                    c = channels;
                    uc = count;
                }
            }
            /// <summary>
            /// A group of input items; GetUniverse walks every group, while SetInputs and the send
            /// code use only the first.
            /// </summary>
            public class Input
            {
                public List<InputItem> A { get; set; } = new List<InputItem>();
            }
            /// <summary>
            /// Schedule fields are sent to the controller as plain strings and numbers by
            /// SendSchedules; this class never builds schedules itself.
            /// </summary>
            public class ScheduleItem
            {
                public string PL { get; set; } = "";
                public string ST { get; set; } = "00:00:00";
                public string ET { get; set; } = "00:00:00";
                public string SD { get; set; } = "2000-01-01";
                public string ED { get; set; } = "2000-01-01";
                public int P { get; set; } = 5;
                public int WD { get; set; } = 127;
                public int R { get; set; } = 1;
                public int index { get; set; } = 1;
            }
            public class Schedule
            {
                public List<ScheduleItem> A { get; set; } = new List<ScheduleItem>();
            }
            /// <summary>
            /// One pixel output: port p, smart receiver r, string index s, reverse v, universe u,
            /// start channel sc, node count n, zig-zag z, start and end nulls ns and ne, gamma
            /// times ten g, colour order code o, brightness b, group gp, name nm, blank bl and
            /// protocol code l.
            /// </summary>
            public class PixelStringItem
            {
                public int p { get; set; }
                public int s { get; set; }
                public int r { get; set; }
                public int v { get; set; }
                public int u { get; set; } = 1;
                public int sc { get; set; }
                public int n { get; set; }
                public int z { get; set; }
                public int ns { get; set; }
                public int ne { get; set; }
                public int g { get; set; } = 10;
                public int o { get; set; }
                public int b { get; set; } = 40;
                public int gp { get; set; } = 1;
                public string nm { get; set; } = "";
                public int bl { get; set; }
                public int l { get; set; } = 1;

                /// <summary>
                /// Chosen by System.Text.Json for deserialization, since the class has two public
                /// constructors.
                /// </summary>
                [System.Text.Json.Serialization.JsonConstructor]
                public PixelStringItem(int p, int s, int r, int v, int u, int sc, int n, int z, int ns, int ne, int g, int o, int b, int gp, string nm, int bl, int l)
                {
                    this.p = p;
                    this.s = s;
                    this.r = r;
                    this.v = v;
                    this.u = u;
                    this.sc = sc;
                    this.n = n;
                    this.z = z;
                    this.ns = ns;
                    this.ne = ne;
                    this.g = g;
                    this.o = o;
                    this.b = b;
                    this.gp = gp;
                    this.nm = nm;
                    this.bl = bl;
                    this.l = l;
                }
                /// <summary>
                /// Inverse of the mapping in the building constructor; codes outside 0 to 5 read as
                /// RGB.
                /// </summary>
                public ColourOrder GetColourOrder()
                {
                    switch(o)
                    {
                        case 0:
                            return ColourOrder.RGB;
                        case 1:
                            return ColourOrder.RBG;
                        case 2:
                            return ColourOrder.GRB;
                        case 3:
                            return ColourOrder.GBR;
                        case 4:
                            return ColourOrder.BRG;
                        case 5:
                            return ColourOrder.BGR;
                    }
                    return ColourOrder.RGB;
                }
                /// <summary>
                /// g stores gamma scaled by ten, so the default 10 reads as 1.0 and 25 reads as
                /// 2.5.
                /// </summary>
                public float GetGamma()
                {
                    return g / 10.0f;
                }
                /// <summary>
                /// Used by AddString to build an item from program values, turning booleans into 0
                /// or 1 and enums into the numeric codes stored in JSON.
                /// </summary>
                public PixelStringItem(int port, int smartReceiver, int stringIndex, PixelProtocol protocol, string name, int nodes, int universe, int startChannel, int group, int zigZag, float gamma, int brightness, bool reverse, bool blank, ColourOrder colourOrder, int startNulls, int endNulls)
                {
                    p = port;
                    r = smartReceiver;
                    s = stringIndex;
                    v = reverse ? 1 : 0;
                    u = universe;
                    sc = startChannel;
                    n = nodes;
                    z = zigZag;
                    ns = startNulls;
                    ne = endNulls;
                    // The cast truncates: a gamma of 2.57 becomes 25 and reads back as 2.5.
                    g = (int)(gamma * 10.0f);
                    b = brightness;
                    bl = blank ? 1 : 0;
                    gp = group;
                    nm = name;
                    // A colour order not listed leaves o at 0, which reads back as RGB.
                    switch (colourOrder)
                    {
                        case ColourOrder.RGB:
                            o = 0;
                            break;
                        case ColourOrder.RBG:
                            o = 1;
                            break;
                        case ColourOrder.GRB:
                            o = 2;
                            break;
                        case ColourOrder.GBR:
                            o = 3;
                            break;
                        case ColourOrder.BRG:
                            o = 4;
                            break;
                        case ColourOrder.BGR:
                            o = 5;
                            break;
                    }
                    // A protocol not listed leaves l at its default of 1, which GetProtocol reads
                    // back as WS2811.
                    switch (protocol)
                    {
                        case PixelProtocol.WS2811:
                        case PixelProtocol.TM18XX:
                        case PixelProtocol.LX1203:
                        case PixelProtocol._1903:
                        case PixelProtocol.UCS2903:
                            l = 14;
                            break;
                        case PixelProtocol.WS2801:
                            l = 13;
                            break;
                        case PixelProtocol.TLS3001:
                            l = 6;
                            break;
                        case PixelProtocol.LPD6803:
                            l = 3;
                            break;
                        case PixelProtocol.LPD8806:
                            l = 4;
                            break;
                        case PixelProtocol.APA102:
                            l = 0;
                            break;
                        case PixelProtocol.TM1814A:
                            l = 7;
                            break;
                    }
                }
                /// <summary>
                /// Codes 1, 2, 5 and any unlisted code, including 14 written for WS2811 and its
                /// group, read back as WS2811; so TM18XX, LX1203, _1903 and UCS2903 do not survive
                /// a round trip.
                /// </summary>
                public PixelProtocol GetProtocol()
                {
                    switch (l)
                    {
                        case 0:
                            return PixelProtocol.APA102;
                        case 3:
                            return PixelProtocol.LPD6803;
                        case 4:
                            return PixelProtocol.LPD8806;
                        case 5:
                        case 1:
                        case 2:
                            return PixelProtocol.WS2811;
                        case 6:
                            return PixelProtocol.TLS3001;
                        case 7:
                            return PixelProtocol.TM1814A;
                        case 13:
                            return PixelProtocol.WS2801;
                    }
                    return PixelProtocol.WS2811;
                }
            }
            public class PixelString
            {
                public List<PixelStringItem> A { get; set; } = new List<PixelStringItem>();
                /// <summary>
                /// Appends in call order, which is also the order SendStrings uploads them and
                /// Convert reads them.
                /// </summary>
                public void AddString(int port, int smartReceiver, int stringIndex, PixelProtocol protocol, string name, int nodes, int universe, int startChannel, int group, int zigZag, float gamma, int brightness, bool reverse, bool blank, ColourOrder colourOrder, int startNulls, int endNulls)
                {
                    A.Add(new PixelStringItem(port, smartReceiver, stringIndex, protocol, name, nodes, universe, startChannel, group, zigZag, gamma, brightness, reverse, blank, colourOrder, startNulls, endNulls));
                }
            }
            public class InputPinItem
            {
                public int a { get; set; }
                public int i1 { get; set; }
                public int i2 { get; set; }
                public string s { get; set; } = "";
            }
            public class InputPin
            {
                public List<InputPinItem> A { get; set; } = new List<InputPinItem>();
            }

            /// <summary>
            /// Only the Config helper is called, so the input, string and schedule lists are
            /// untouched.
            /// </summary>
            public void SetPortCount(int portCount)
            {
                C.SetPortCount(portCount);
            }
            /// <summary>
            /// Walks the input items in order, each consuming c channels, and returns the u of the
            /// item the channel falls in. Example: items with c 512 then u 5 and c 510, start 600:
            /// 600 is not below 512, so 88 remains, which is below 510, giving universe 5. A
            /// channel beyond all items returns 0.
            /// </summary>
            public int GetUniverse(int startChannel)
            {
                foreach (V4Config.Input inp in I)
                {
                    foreach (V4Config.InputItem ii in inp.A)
                    {
                        // Only c is subtracted per item, once, whatever its universe count uc.
                        if (startChannel < ii.c)
                        {
                            return ii.u;
                        }
                        startChannel -= ii.c;
                    }
                }
                return 0;
            }
            /// <summary>
            /// Same walk as GetUniverse, but it returns the remainder left in the matching item: 88
            /// in the GetUniverse example. A channel beyond all items also returns 0.
            /// </summary>
            public int GetUniverseStartChannel(int startChannel )
            {
                foreach (V4Config.Input inp in I)
                {
                    foreach (V4Config.InputItem ii in inp.A)
                    {
                        if (startChannel < ii.c)
                        {
                            return startChannel;
                        }
                        startChannel -= ii.c;
                    }
                }
                return 0;
            }
        }
    }
}
