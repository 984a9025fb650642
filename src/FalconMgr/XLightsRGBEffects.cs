/*
 * Loads the models from an xrgb XML file and works out, for each model placed on a controller, its
 * node count, how the nodes split into physical strings and where each string's channels start.
 * The constructor builds one Model per model element and links it to its controller through
 * xLightsNetworks.FindController, so the networks must be loaded first. GetPortModels is what the
 * controller code calls: it returns copies of the matching models, narrowed to the single string
 * that lands on the requested port. Start channels are controller-relative offsets at three
 * channels per node, and models sort by that value.
 */
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace FalconMgr
{
    class xLightsRGBEffects
    {
        xLightsNetworks networks;
        List<Model> models = new List<Model>();
        /// <summary>
        /// One model element, or a per-port copy of one. parm1, parm2 and parm3 are read
        /// differently depending on type in the constructor, GetPhysicalStrings and
        /// GetStringLength.
        /// </summary>
        public class Model : IComparable<Model>
        {
            public string stringType = "";
            public int parm1 = 0;
            public int parm2 = 0;
            public int parm3 = 0;
            public string name = "";
            public string type = "";
            /// <summary>
            /// Resolved once in the constructor. It is null when the model names no controller or
            /// an unknown one, which keeps the model out of every GetPortModels result.
            /// </summary>
            public xLightsNetworks.Controller? controller = null;
            /// <summary>
            /// Raw StartChannel text, decoded by GetStartChannel().
            /// </summary>
            public string startChannel = "";
            public string protocol = "";
            /// <summary>
            /// Port of the model's first string; GetPortModels overwrites it on copies with the
            /// requested port.
            /// </summary>
            public int port = 0;
            public int channelOffset = 0;
            public int customStrings = 0;
            /// <summary>
            /// Start node of each custom string from the String attributes that exist;
            /// GetStringLength treats them as 1-based.
            /// </summary>
            public List<int> stringStartNodes = new List<int>();
            /// <summary>
            /// Counted in 3-channel units, because the constructor scales 4-channel string types
            /// up.
            /// </summary>
            public int nodeCount = 0;
            // The whole model's nodes; GetPortModels narrows a copy's nodeCount to one string.
            int modelNodeCount = 0;
            public string chain = "";
            public int group = 1;
            public int smartRemote = 0;
            public int startNulls = 0;
            public int endNulls = 0;
            public float gamma = 1.0f;
            public int brightness = 100;
            public ColourOrder colourOrder;
            public bool reverse = false;
            public int zigZag = 0;
            /// <summary>
            /// Index of the string this copy stands for; 0 on a model that was not narrowed.
            /// </summary>
            public int str = 0;
            /// <summary>
            /// Tells PrepareForGenerate whether this model must open a new Port instead of
            /// extending the run that ended with lastModel. It does so when remote, gamma,
            /// brightness, reverse, colour order or zigzag differ, when this model has start nulls,
            /// when lastModel has end nulls, or when the channels are not contiguous. Example:
            /// lastModel starts at 300 with 50 nodes, so its run ends at 450, and this model
            /// continues it only if it starts at 450.
            /// </summary>
            public bool NewVS(Model lastModel)
            {
                return smartRemote != lastModel.smartRemote ||
                    startNulls != 0 || lastModel.endNulls != 0 ||
                    gamma != lastModel.gamma || brightness != lastModel.brightness || reverse != lastModel.reverse || colourOrder != lastModel.colourOrder || zigZag != lastModel.zigZag ||
                    GetStartChannel(str) != lastModel.GetStartChannel(lastModel.str) + lastModel.nodeCount * 3;
            }

            /// <summary>
            /// Read only by the Cube branch of GetStringLength.
            /// </summary>
            private string style = "";
            /// <summary>
            /// Used by GetPortModels so that per-port edits stay off the stored model. The
            /// stringStartNodes list and controller are shared with the source rather than
            /// duplicated, so changing that list through either object changes both.
            /// </summary>
            public Model( Model m )
            {
                stringType = m.stringType;
                parm1 = m.parm1;
                parm2 = m.parm2;
                parm3 = m.parm3;
                name = m.name;
                type = m.type;
                controller = m.controller;
                startChannel = m.startChannel;
                protocol = m.protocol;
                port = m.port;
                channelOffset = m.channelOffset; customStrings = m.customStrings;
                stringStartNodes = m.stringStartNodes;
                nodeCount = m.nodeCount; modelNodeCount = m.modelNodeCount;
                chain = m.chain;
                smartRemote = m.smartRemote;
                startNulls = m.startNulls; endNulls = m.endNulls;
                group = m.group;
                gamma = m.gamma;
                brightness = m.brightness;
                colourOrder = m.colourOrder;
                reverse = m.reverse;
                zigZag = m.zigZag;
                str = m.str;
                style = m.style;
            }

            /// <summary>
            /// StringType, name, DisplayAs, StartChannel and parm1 to parm3 are required and throw
            /// when missing or non-numeric; the other attributes fall back to defaults.
            /// </summary>
            public Model(XmlNode node, xLightsNetworks networks)
            {
                stringType = node.Attributes["StringType"].Value;
                name = node.Attributes["name"].Value;
                type = node.Attributes["DisplayAs"].Value;
                startChannel = node.Attributes["StartChannel"].Value;
                chain = node.Attributes["ModelChain"] == null ? "" : node.Attributes["ModelChain"].Value;
                parm1 = int.Parse(node.Attributes["parm1"].Value);
                parm2 = int.Parse(node.Attributes["parm2"].Value);
                parm3 = int.Parse(node.Attributes["parm3"].Value);
                style = node.Attributes["Style"] == null ? "" : node.Attributes["Style"].Value;
                customStrings = node.Attributes["CustomStrings"] == null ? 0 : int.Parse(node.Attributes["CustomStrings"].Value);
                // Channels per node: 3, or 4 when StringType begins with an ordering of R, G and B
                // with a W before or after it.
                int bpn = 3;
                if (stringType.StartsWith("RGBW") || stringType.StartsWith("RBGW") || stringType.StartsWith("GRBW") || stringType.StartsWith("GBRW") || stringType.StartsWith("BRGW") || stringType.StartsWith("BGRW") ||
                        stringType.StartsWith("WRGB") || stringType.StartsWith("WRBG") || stringType.StartsWith("WGRB") || stringType.StartsWith("WGBR") || stringType.StartsWith("WBRG") || stringType.StartsWith("WBGR"))
                {
                    bpn = 4;
                }

                // Absent String attributes are skipped, so the list can hold fewer entries than
                // customStrings.
                for (int i = 1; i <= customStrings; i++)
                {
                    string attrName = $"String{i}";
                    if (node.Attributes[attrName] != null)
                    {
                        stringStartNodes.Add(int.Parse(node.Attributes[attrName].Value));
                    }
                }

                // A custom model's node count is the highest node number in its grid. Rows split
                // on '|', cells on ';', and several numbers in one cell on ','; blank cells are
                // skipped. Example: "1,2;;3|4;5" gives 5.
                if (type == "Custom")
                {
                    string[] rows = node.Attributes["CustomModel"].Value.Split('|');

                    foreach(string row in rows)
                    {
                        string[] cells = row.Split(';');
                        foreach(string cell in cells)
                        {
                            string[] subcells = cell.Split(',');
                            foreach (string subcell in subcells)
                            {
                                if (subcell != "")
                                {
                                    int v = int.Parse(subcell);

                                    if (v > nodeCount)
                                    {
                                        nodeCount = v;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (type == "Candy Canes")
                {
                    nodeCount = parm1 * parm2;
                }
                else if (type == "Spinner")
                {
                    nodeCount = parm1 * parm2 * parm3;
                }
                else if (type == "Window Frame")
                {
                    nodeCount = 2 * parm2 + parm1 + parm3;
                }
                else if (type == "Arches")
                {
                    nodeCount = parm1 * parm2;
                }
                else
                {
                    // Any other type takes parm2 as its node count.
                    nodeCount = parm2;
                }

                // A missing Controller attribute passes null, which FindController turns into no
                // controller.
                controller = networks.FindController(node.Attributes["Controller"] == null ? null : node.Attributes["Controller"].Value);

                // With several ControllerConnection children, the last one's values win.
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "ControllerConnection")
                    {
                        // A missing protocol defaults to ws2811. GetProtocol and GetSerialProtocol
                        // match these names exactly in lower case.
                        protocol = child.Attributes["Protocol"] == null ? "ws2811" : child.Attributes["Protocol"].Value;
                        port = child.Attributes["Port"] == null ? 0 : int.Parse(child.Attributes["Port"].Value);
                        channelOffset = child.Attributes["channel"] == null ? 0 : int.Parse(child.Attributes["channel"].Value);
                        smartRemote = child.Attributes["SmartRemote"] == null ? 0 : int.Parse(child.Attributes["SmartRemote"].Value);
                        startNulls = child.Attributes["nullNodes"] == null ? 0 : int.Parse(child.Attributes["nullNodes"].Value);
                        endNulls = child.Attributes["endNullNodes"] == null ? 0 : int.Parse(child.Attributes["endNullNodes"].Value);
                        // Without its own brightness the model takes its controller's default, or
                        // 100 when it has no controller. This needs the controller lookup above to
                        // run first.
                        brightness = child.Attributes["brightness"] == null ? (controller==null? 100: controller.defaultBrightness): int.Parse(child.Attributes["brightness"].Value);
                        // Invariant culture makes a '.' decimal parse the same on any machine
                        // locale.
                        gamma = child.Attributes["gamma"] == null ? 1.0f : float.Parse(child.Attributes["gamma"].Value, System.Globalization.CultureInfo.InvariantCulture);
                        reverse = child.Attributes["reverse"] != null && child.Attributes["reverse"].Value == "1";
                        zigZag = child.Attributes["zigZag"] == null ? 0 : int.Parse(child.Attributes["zigZag"].Value);
                        group = child.Attributes["groupCount"] == null ? 1 : int.Parse(child.Attributes["groupCount"].Value);

                        // An unrecognised colour order leaves colourOrder at its default, RGB.
                        switch (child.Attributes["colorOrder"] == null ? "RGB" : child.Attributes["colorOrder"].Value )
                        {
                            case "RGB": colourOrder = ColourOrder.RGB; break;
                            case "RBG": colourOrder = ColourOrder.RBG; break;
                            case "GRB": colourOrder = ColourOrder.GRB; break;
                            case "GBR": colourOrder = ColourOrder.GBR; break;
                            case "BRG": colourOrder = ColourOrder.BRG; break;
                            case "BGR": colourOrder = ColourOrder.BGR; break;
                        }
                    }
                }

                // Converts 4-channel nodes to the number of 3-channel nodes that cover the same
                // channels, rounding up. Example: 100 nodes use 400 channels, and (400 + 2) / 3 =
                // 134.
                if (bpn == 4)
                {
                    nodeCount = (nodeCount * 4 + 2 ) / 3; 
                }
                // Saved here because GetPortModels later narrows nodeCount on copies.
                modelNodeCount = nodeCount;
            }

            /// <summary>
            /// Start channel of string s: the model's start plus three channels per node for every
            /// earlier string, measured with noCustomStringDiv set. Example: model start 300 with
            /// 50-node strings and s = 2 gives 300 + 100 * 3 = 600. An s at or beyond
            /// GetPhysicalStrings returns 0.
            /// </summary>
            public int GetStartChannel(int s)
            {
                if(s < GetPhysicalStrings())
                {
                    int count = 0;
                    for (int i = 0; i < s; i++)
                    {
                        count += GetStringLength(i, true);
                    }
                    return count*3 + GetStartChannel();
                }
                return 0;
            }
            /// <summary>
            /// Text beginning with '!' and the controller's name gives the number after ':' minus
            /// 1. "#u:c" gives the controller offset of universe u plus c. Any other form, or text
            /// that does not split into exactly two parts on ':', gives 0. Example: "!Ctrl:101"
            /// gives 100, and "#12:5" with first universe 10 and 510 channels each gives 1025.
            /// </summary>
            public int GetStartChannel()
            {
                if (controller != null && startChannel.StartsWith($"!{controller.name}"))
                {
                    string[] v = startChannel.Split(':');
                    if (v.Length == 2)
                    {
                        return int.Parse(v[1])-1;
                    }
                    return 0;
                }
                else if (startChannel.StartsWith("#"))
                {
                    string[] v = startChannel.Substring(1).Split(':');
                    if (v.Length == 2)
                    {
                        int universe = int.Parse(v[0]);
                        int channel = int.Parse(v[1]);
                        return controller.GetChannel(universe) + channel;
                    }
                    return 0;
                }

                return 0;
            }
            /// <summary>
            /// INVALID keeps the model off pixel ports in GetPortModels.
            /// </summary>
            public PixelProtocol GetProtocol()
            {
                if (protocol == "ws2811")
                {
                    return PixelProtocol.WS2811;
                }
                else if (protocol == "ws2801")
                {
                    return PixelProtocol.WS2801;
                }
                return PixelProtocol.INVALID;
            }

            /// <summary>
            /// Only "dmx" is recognised; anything else keeps the model off serial ports.
            /// </summary>
            public SerialProtocol GetSerialProtocol()
            {
                if (protocol == "dmx")
                {
                    return SerialProtocol.DMX;
                }
                return SerialProtocol.INVALID;
            }

            /// <summary>
            /// Number of consecutive ports the model spans. Custom models use customStrings but
            /// never fewer than 1, the three listed types use 1, and every other type uses parm1.
            /// </summary>
            public int GetPhysicalStrings()
            {
                if( type == "Custom")
                {
                    return Math.Max(1, customStrings);
                }
                else if( type == "Candy Canes" || type == "Window Frame" || type == "Arches")
                {
                    return 1;
                }
                return parm1;
            }

            /// <summary>
            /// For custom models with no start nodes, nodeCount is split evenly and the last string
            /// takes the remainder: 100 nodes over 3 strings give 33, 33 and 34. With start nodes,
            /// a string's length is the gap to the next start, and the last string runs to
            /// nodeCount inclusive: starts 1 and 51 with 80 nodes give 50 and 30.
            /// </summary>
            public int GetStringLength(int s, bool noCustomStringDiv)
            {
                if (type == "Custom")
                {
                    if (customStrings != 0)
                    {
                        if (stringStartNodes.Count == 0)
                        {
                            // With noCustomStringDiv set, a string other than the last is split
                            // from the whole model, even on a narrowed copy, which GetStartChannel
                            // uses when adding up earlier strings.
                            if( noCustomStringDiv)
                            {
                                return modelNodeCount / customStrings;
                            }

                            int n = nodeCount / customStrings;
                            if (s == customStrings-1)
                            {
                                return nodeCount - s*n;
                            }
                            else
                            {
                                return n;
                            }
                        }
                        else
                        {
                            if( s < customStrings -1)
                            {
                                return stringStartNodes[s+1] - stringStartNodes[s];
                            }
                            else if (s < customStrings)
                            {
                                return (nodeCount - stringStartNodes[s]) + 1;
                            }
                            else
                            {
                                return 0; // shouldnt get here
                            }
                        }
                    }
                    // A custom model with customStrings 0 is a single string of all its nodes.
                    return nodeCount;
                }
                else
                {
                    // A Cube with an unlisted style falls through to parm2 / parm3 below, as does
                    // any type not listed here.
                    if (type == "Cube")
                    {
                        if ( style == "Vertical Front/Back" || style == "Horizontal Front/Back")
                        {
                            return parm2 * parm3;
                        }
                        else if (style == "Vertical Left/Right" || style == "Horizontal Left/Right")
                        {
                            return parm2 * parm1;
                        }
                        else if (style == "Stacked Front/Back" || style == "Stacked Left/Right")
                        {
                            return parm1 * parm3;
                        }
                    }
                    else if (type == "Arches")
                    {
                        return parm1 * parm2;
                    }
                    else if (type == "Tree 360" || type == "Tree Flat" || type == "Tree Ribbon")
                    {
                        return parm2;
                    }
                    else if (type == "Vert Matrix" || type == "Horiz Matrix" || type == "Sphere")
                    {
                        return parm2;
                    }
                    else if (type == "Candy Canes")
                    {
                        return parm1 * parm2;
                    }
                    else if (type == "Window Frame")
                    {
                        return 2 * parm2 + parm1 + parm3;
                    }
                    else if (type == "Spinner")
                    {
                        return parm2 * parm3;
                    }
                    else if (type == "Star")
                    {
                        return parm2;
                    }
                    else if( type == "Circle")
                    {
                        return parm2;
                    }
                }
                // Integer division drops the remainder, and a parm3 of 0 throws
                // DivideByZeroException.
                return parm2 / parm3;
            }
            /// <summary>
            /// Compares the start channels of the strings the two models stand for, recomputing
            /// GetStartChannel on every comparison.
            /// </summary>
            public int CompareTo(Model? compareModel)
            {
                // A null value means that this object is greater.
                if (compareModel == null)
                    return 1;

                return GetStartChannel(str).CompareTo(compareModel.GetStartChannel(compareModel.str));
            }
        }

        /// <summary>
        /// Returns fresh copies of the models whose controller is this exact instance; Controller
        /// does not override Equals. With pixel set, it keeps models that have a valid pixel
        /// protocol and span this port; otherwise it keeps valid serial models on exactly this
        /// port. A pixel model covers ports port to port + GetPhysicalStrings() - 1. Example: a
        /// 3-string model on port 5, asked for port 7, yields a copy with str 2, port 7 and the
        /// suffix "-str-3".
        /// </summary>
        public List<Model> GetPortModels(bool pixel, int port, xLightsNetworks.Controller controller)
        {
            List<Model> results = new();
            foreach (Model model in models)
            {
                Model m = new Model(model);
                if (m.controller != null && m.controller.Equals(controller))
                {
                    if (pixel && m.GetProtocol() != PixelProtocol.INVALID)
                    {
                        if (m.port <= port)
                        {
                            if( m.GetPhysicalStrings() > 1)
                            {
                                // Cuts the copy's nodeCount to that one string; this runs before
                                // the range check, and a copy outside the range is discarded.
                                m.nodeCount = m.GetStringLength(port - m.port, false);
                            }
                            if (m.port == port || (m.port < port && port < m.port + m.GetPhysicalStrings()))
                            {
                                if (m.port != port)
                                {
                                    m.str = port - m.port;
                                    m.port = port;
                                    m.name += $"-str-{m.str+1}";
                                }
                                else
                                {
                                    // On its first port a multi-string model is still named string
                                    // 1, while a single-string model keeps its plain name.
                                    m.str = 0;
                                    if (m.GetPhysicalStrings() > 1)
                                    {
                                        m.name += $"-str-{m.str + 1}";
                                    }
                                }
                                results.Add(m);
                            }
                        }
                    }
                    else if( !pixel && m.GetSerialProtocol() != SerialProtocol.INVALID)
                    {
                        if (m.port == port)
                        {
                            m.str = 0;
                            results.Add(m);
                        }
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Needs networks already built, because each Model resolves its controller while it is
        /// constructed. A load failure is written to the console instead of being thrown, but a
        /// model element missing a required attribute still throws.
        /// </summary>
        public xLightsRGBEffects(string file, xLightsNetworks networks)
        {
            this.networks = networks;
            XmlDocument doc = new XmlDocument();
            try { doc.Load(file); } catch (Exception) { AnsiConsole.MarkupLine($"[red]Error loading {file}.[/]"); }

            foreach (XmlNode root in doc.ChildNodes)
            {
                if (root.Name == "xrgb")
                {
                    foreach (XmlNode section in root.ChildNodes)
                    {
                        if (section.Name == "models")
                        {
                            foreach (XmlNode node in section.ChildNodes)
                            {
                                if (node.Name == "model")
                                {
                                    models.Add(new Model(node, networks));
                                }
                            }
                        }
                    }
                }
            }
        }

    }
}
