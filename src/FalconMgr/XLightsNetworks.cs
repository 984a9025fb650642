/*
 * Reads controller definitions from a networks XML file and, combined with the models placed on
 * each controller, turns them into per-port output settings. The xLightsNetworks constructor
 * parses every Controller element under a Networks root, lists its Network universes, and gives it
 * a firstChannel equal to the channel total of the controllers before it. Controller answers
 * capability questions from its model and variant strings and converts universe numbers to channel
 * offsets. PrepareForGenerate must run before the ports and serialPorts lists, or IsPortsNToMSR,
 * are read. It rebuilds both lists from the models that xLightsRGBEffects.GetPortModels returns
 * for that controller.
 */
using Spectre.Console;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace FalconMgr
{
    class xLightsNetworks
    {
        /// <summary>
        /// One universe entry of a controller, read from a network child element.
        /// </summary>
        public class Network
        {
            public bool keepChannels = false;
            public int channels = 0;
            public int universe = 0;

            /// <summary>
            /// KeepChannelNumbers is optional and counts as true only when it is exactly "1". A
            /// missing MaxChannels or BaudRate attribute makes .Value throw, and a non-numeric one
            /// makes int.Parse throw. The universe number comes from the BaudRate attribute.
            /// </summary>
            public Network(XmlNode node)
            {
                keepChannels = node.Attributes["KeepChannelNumbers"] != null && node.Attributes["KeepChannelNumbers"].Value == "1";
                channels = int.Parse(node.Attributes["MaxChannels"].Value);
                universe = int.Parse(node.Attributes["BaudRate"].Value);
            }
        }

        /// <summary>
        /// A controller as described by one Controller element, plus the port lists that
        /// PrepareForGenerate derives for it.
        /// </summary>
        public class Controller
        {
            public string name = "";
            public string description = "";
            public string vendor = "";
            public string model = "";
            public string variant = "";
            public int defaultBrightness = 100;
            public string active = "Active";
            public bool autosize = false;
            public bool fullxLightsControl = false;
            public string ip = "";
            public string protocol = "";
            public bool autolayout = false;
            /// <summary>
            /// Zero-based offset of this controller's first channel across all controllers; the
            /// xLightsNetworks constructor sets it after construction, and it is not read from XML.
            /// </summary>
            public int firstChannel = 0;
            /// <summary>
            /// Highest 1-based pixel port number that has at least one model; 0 until
            /// PrepareForGenerate finds one.
            /// </summary>
            public int maxUsedPort = 0;
            public List<Network> networks = new List<Network>();
            public string fppProxy = "";
            /// <summary>
            /// Pixel ports store 0-based port numbers; serialPorts below keep 1-based ones.
            /// </summary>
            public List<Port> ports = new List<Port>();
            public List<Port> serialPorts = new List<Port>();

            /// <summary>
            /// Every attribute read here is required, because a missing one makes .Value throw. The
            /// flags compare exact strings: "1" for AutoSize and AutoLayout but "TRUE" for
            /// FullxLightsControl, so any other spelling reads as false. Network children keep
            /// document order, which matters because the universe helpers read only the first one.
            /// </summary>
            public Controller(XmlNode node)
            {
                name = node.Attributes["Name"].Value;
                description = node.Attributes["Description"].Value;
                vendor = node.Attributes["Vendor"].Value;
                model = node.Attributes["Model"].Value;
                variant = node.Attributes["Variant"].Value;
                ip = node.Attributes["IP"].Value;
                protocol = node.Attributes["Protocol"].Value;
                defaultBrightness = int.Parse(node.Attributes["DefaultBrightnessUnderFullControl"].Value);
                autosize = node.Attributes["AutoSize"].Value == "1";
                fullxLightsControl = node.Attributes["FullxLightsControl"].Value == "TRUE";
                active = node.Attributes["ActiveState"].Value;
                autolayout = node.Attributes["AutoLayout"].Value == "1";
                fppProxy = node.Attributes["FPPProxy"].Value ;

                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "network")
                    {
                        networks.Add(new Network(child));
                    }
                }
            }

            /// <summary>
            /// Clears and rebuilds both port lists, so it can be called again after the models
            /// change. For every pixel port from 1 to GetMaxPorts it fetches the models on that
            /// port and sorts them by start channel. Consecutive models fold into one Port unless
            /// NewVS says the model needs its own, in which case a new Port opens with the next str
            /// index r. A port with no models still gets a placeholder, so every port number in the
            /// range has at least one entry.
            /// </summary>
            internal void PrepareForGenerate(xLightsRGBEffects rgbEffects)
            {
                ports.Clear();
                maxUsedPort = 0;

                for (int p = 1; p <= GetMaxPorts(); p++)
                {
                    // GetPortModels returns copies, so the nodeCount, port and name changes it
                    // makes for multi-string models leave the stored models untouched.
                    List<xLightsRGBEffects.Model> models = rgbEffects.GetPortModels(true, p, this);
                    // The merge below depends on this sort, because NewVS only compares a model
                    // with the one before it; out-of-order models would never be seen as
                    // contiguous.
                    models.Sort();

                    if( models.Count > 0 )
                    {
                        maxUsedPort = p;
                        Port? port = null;
                        xLightsRGBEffects.Model? lastModel = null;
                        // Index of the next Port opened on this port number; it becomes the Port's
                        // str and sets its place in ports.Sort.
                        int r = 0;

                        foreach(xLightsRGBEffects.Model model in models)
                        {
                            if (port == null)
                            {
                                // Port numbers are stored 0-based, so model port 1 becomes
                                // Port.port 0.
                                port = new Port(model.port-1, model.smartRemote, r++, model.GetStartChannel(model.str), model.colourOrder, model.zigZag, model.startNulls, model.endNulls, model.reverse, model.gamma, model.brightness, false, model.nodeCount, model.group, model.name, model.GetProtocol(), 1);
                                ports.Add(port);
                                maxUsedPort = Math.Max(maxUsedPort, model.port);
                            }
                            else if (lastModel != null)
                            {
                                // A model that can continue the previous one is merged: its string
                                // length is added to the Port, and the Port takes this model's end
                                // nulls because they now end the run. Example: two 50-node models
                                // with equal settings, the second starting 150 channels after the
                                // first, become one Port with 100 nodes and modelCount 2.
                                if( model.NewVS(lastModel))
                                {
                                    port = new Port(model.port - 1, model.smartRemote, r++, model.GetStartChannel(model.str), model.colourOrder, model.zigZag, model.startNulls, model.endNulls, model.reverse, model.gamma, model.brightness, false, model.nodeCount, model.group, model.name, model.GetProtocol(), 1);
                                    ports.Add(port);
                                }
                                else
                                {
                                    port.nodes += model.GetStringLength(model.str, false);
                                    port.endNulls = model.endNulls;
                                    port.modelCount++;
                                }
                            }

                            lastModel = model;
                        }
                    }
                    else
                    {
                        // Placeholder for an unused port. Its modelCount of 0 makes IsPortsNToMSR
                        // skip it, and it carries the controller's default brightness.
                        ports.Add(new Port(p-1, 0, 0, 0, ColourOrder.RGB, 0, 0, 0, false, 1.0f, defaultBrightness, false, 1, 1, "", PixelProtocol.WS2811, 0));
                    }
                }
                // Orders by port, then remote, then str, as Port.CompareTo defines.
                ports.Sort();

                serialPorts.Clear();
                // Only the first model after sorting, the one with the lowest start channel,
                // supplies a serial port's start channel and protocol. An empty serial port
                // defaults to DMX at channel 0, and serial Port numbers stay 1-based.
                for (int p = 1; p <= GetSerialPorts(); p++)
                {
                    List<xLightsRGBEffects.Model> models = rgbEffects.GetPortModels(false, p, this);
                    models.Sort();

                    if( models.Count > 0)
                    {
                        serialPorts.Add(new Port(p, models.First().GetStartChannel(), models.First().GetSerialProtocol()));
                    }
                    else
                    {
                        serialPorts.Add(new Port(p, 0, SerialProtocol.DMX));
                    }
                }
                serialPorts.Sort();
            }

            /// <summary>
            /// Converts a universe number to a zero-based channel offset in this controller,
            /// assuming every universe has the first network's size. Example: first universe 10
            /// with 510 channels each; universe 12 gives (12 - 10) * 510 = 1020. A universe below
            /// the first gives a negative offset.
            /// </summary>
            public int GetChannel(int universe)
            {
                return (universe - GetFirstUniverse()) * GetChannelsPerUniverse();
            }
            /// <summary>
            /// The first network's size times the network count; 0 with no networks. Example: 4
            /// networks of 510 give 2040.
            /// </summary>
            public int Channels()
            {
                return GetChannelsPerUniverse() * GetUniverseCount();
            }

            /// <summary>
            /// Exact, case-sensitive vendor match; IsSupported depends on it.
            /// </summary>
            public bool IsFalcon()
            {
                return vendor == "Falcon";
            }

            /// <summary>
            /// True only for that vendor together with one of the listed model strings. Model
            /// string checks here and below are exact and case-sensitive.
            /// </summary>
            public bool IsSupported()
            {
                return IsFalcon() && (model == "F16V3" || model == "F48" || model == "F16V4" || model == "F48V4" || model == "F4V3" || model == "F16V5" || model == "F48V5" || model == "F32V5");
            }

            /// <summary>
            /// Groups the listed model strings into generations 3, 4 and 5.
            /// </summary>
            public int GetGeneration()
            {
                if (model == "F16V3" || model == "F48" || model == "F4V3")
                {
                    return 3;
                }
                if (model == "F16V4" || model == "F48V4")
                {
                    return 4;
                }
                if (model == "F16V5" || model == "F48V5"|| model == "F32V5")
                {
                    return 5;
                }
                return 0; // different format
            }

            /// <summary>
            /// Port count by model string; 0 for model strings not listed here.
            /// </summary>
            public int GetPorts()
            {
                if (model == "F16V3" || model == "F16V4" || model == "F16V5")
                {
                    return 16;
                }
                if (model == "F48" || model == "F48V4" || model == "F48V5")
                {
                    return 48;
                }
                if (model == "F4V3")
                {
                    return 4;
                }
                return 0; // different format
            }

            /// <summary>
            /// Upper bound of the pixel-port loop in PrepareForGenerate. A model string not listed
            /// gives 0, so no pixel ports are built for it.
            /// </summary>
            public int GetMaxPorts()
            {
                if (model == "F16V3" || model == "F16V4")
                {
                    return 48;
                }
                if (model == "F16V5")
                {
                    return 32;
                }
                if (model == "F32V5")
                {
                    return 48;
                }
                if (model == "F48" || model == "F48V4" || model == "F48V5" )
                {
                    return 48;
                }
                if (model == "F4V3")
                {
                    return 12;
                }
                return 0; // different format
            }

            /// <summary>
            /// Sets how many serial ports PrepareForGenerate builds. The variant check runs first,
            /// so those two variants of that model return 0 before the model-only check below can
            /// return 4.
            /// </summary>
            public int GetSerialPorts()
            {
                if( model == "F16V3")
                {
                    if( variant == "No Expansion + Serial Port Remotes" || variant == "One Expansion + Serial Port Remotes")
                    {
                        return 0;
                    }
                }

                if (model == "F16V3" || model == "F48")
                {
                    return 4;
                }
                if( model == "F16V4" || model == "F48V4" || model == "F4V3")
                {
                    return 1;
                }
                return 0; // different format
            }

            /// <summary>
            /// Exact, case-sensitive match on the protocol attribute, so "e131" or an empty string
            /// also ends in the fallback.
            /// </summary>
            public InputProtocol GetProtocol()
            {
                if(protocol == "E131")
                {
                    return InputProtocol.E131;
                }
                else if(protocol == "DDP")
                {
                    return InputProtocol.DDP;
                }
                else if(protocol == "ArtNet")
                {
                    return InputProtocol.ARTNET; 
                }
                else if (protocol == "ZCPP")
                {
                    return InputProtocol.ZCPP;
                }
                return InputProtocol.E131; // default to this if something is bad
            }

            /// <summary>
            /// Universe of the first network in document order, or 0 with none; later networks are
            /// not consulted.
            /// </summary>
            public int GetFirstUniverse()
            {
                if( networks.Count == 0)
                {
                    return 0;
                }

                return networks.First().universe;
            }

            public int GetUniverseCount()
            {
                return networks.Count;
            }
            /// <summary>
            /// Reads the flag from the first network only; false when there are no networks.
            /// </summary>
            public bool IsKeepChannelNumbers()
            {
                if( networks.Count == 0)
                {
                    return false;
                }

                return networks.First().keepChannels;
            }
            /// <summary>
            /// True for zero or one network. Otherwise true only when every network has the first
            /// one's channel count, which GetChannel and Channels assume.
            /// </summary>
            public bool IsAllUniversesSameSize()
            {
                int channels = -1;
                foreach(Network network in networks)
                {
                    if( channels == -1)
                    {
                        channels = network.channels;
                    }
                    else if (channels != network.channels)
                    {
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Channel count of the first network, or 0 with no networks.
            /// </summary>
            public int GetChannelsPerUniverse()
            {
                if (networks.Count == 0)
                {
                    return 0;
                }

                return networks.First().channels;
            }

            /// <summary>
            /// Reads ports, so PrepareForGenerate must have run first. n and m are 1-based; because
            /// Port.port is 0-based, the test covers ports n to m inclusive, so n=1, m=4 checks
            /// Port.port 0 to 3. Only entries carrying models count. True when at least one such
            /// entry is on a remote and none is on remote 0, so a range with no models gives false.
            /// </summary>
            internal bool IsPortsNToMSR(int n, int m)
            {
                int countSR = 0;
                int countNSR = 0;
                foreach (Port p in ports)
                {
                    if (p.port >= (n-1) && p.port < m && p.modelCount > 0)
                    {
                        if (p.remote == 0)
                        {
                            ++countNSR;
                        }
                        else
                        {
                            ++countSR;
                        }
                    }
                }
                return countSR > 0 && countNSR == 0;
            }

            /// <summary>
            /// One output entry. The first constructor builds a pixel run, with protocol set and
            /// serialProtocol INVALID; the second builds a serial port, with serialProtocol set and
            /// protocol INVALID.
            /// </summary>
            public class Port: IComparable<Port>
            {
                public int port = 0;
                public int remote = 0;
                public int str = 0;
                public int startChannel = 0;
                public ColourOrder colourOrder = ColourOrder.RGB;
                public int zigzag = 0;
                public int startNulls = 0;
                public int endNulls = 0;
                public bool reverse = false;
                public float gamma = 1.0f;
                public int brightness = 100;
                public bool blank = false;
                public int nodes = 0;
                public int group = 1;
                public string name = "";
                public PixelProtocol protocol = PixelProtocol.WS2811;
                public SerialProtocol serialProtocol = SerialProtocol.INVALID; 
                public int modelCount = 0;
                public Port(int port, int remote, int str, int startChannel, ColourOrder colourOrder, int zigzag, int startNulls, int endNulls, bool reverse, float gamma, int brightness, bool blank, int nodes, int group, string name, PixelProtocol protocol, int modelCount ) { 
                    this.port = port; 
                    this.remote = remote;
                    this.str = str; 
                    this.startChannel = startChannel;
                    this.colourOrder = colourOrder; 
                    this.zigzag = zigzag; 
                    this.startNulls = startNulls;  
                    this.endNulls = endNulls; 
                    this.reverse = reverse; 
                    this.gamma = gamma; 
                    this.brightness = brightness; 
                    this.blank = blank; 
                    this.nodes = nodes;
                    this.group = group; 
                    this.name = name; 
                    this.protocol = protocol;
                    this.serialProtocol = SerialProtocol.INVALID;
                    this.modelCount = modelCount;
                }
                /// <summary>
                /// Serial form: every field except port, start channel and the two protocols keeps
                /// its default.
                /// </summary>
                public Port(int port, int startChannel, SerialProtocol protocol)
                {
                    this.port = port;
                    this.startChannel = startChannel;
                    this.serialProtocol = protocol;
                    this.protocol = PixelProtocol.INVALID;
                }

                /// <summary>
                /// Ordering by port, then remote, then str groups sorted entries by port and by
                /// remote before string index.
                /// </summary>
                public int CompareTo(Port? comparePort)
                {
                    // A null value means that this object is greater.
                    if (comparePort == null)
                        return 1;

                    if (port == comparePort.port)
                    {
                        if( remote == comparePort.remote)
                        {
                            return str.CompareTo(comparePort.str);
                        }
                        return remote.CompareTo(comparePort.remote);
                    }
                    return port.CompareTo(comparePort.port);
                }
            }
        }

        /// <summary>
        /// Controllers in file order; each one's firstChannel depends on this order.
        /// </summary>
        public List<Controller> controllers = new List<Controller>();
        /// <summary>
        /// A load failure is written to the console instead of being thrown. A Controller element
        /// that lacks a required attribute still throws. channels accumulates Channels(), so each
        /// controller starts where the previous one ended. Example: controllers of 2040 and 1020
        /// channels get firstChannel 0 and 2040, and a third would get 3060.
        /// </summary>
        public xLightsNetworks(string file)
        {
            XmlDocument doc = new XmlDocument();
            try { doc.Load(file); } catch (Exception) { AnsiConsole.MarkupLine($"[red]Error loading {file}.[/]"); }

            int channels = 0;

            foreach (XmlNode root in doc.ChildNodes)
            {
                if (root.Name == "Networks")
                {
                    foreach (XmlNode node in root.ChildNodes)
                    {
                        if( node.Name == "Controller")
                        {
                            Controller controller = new Controller(node);
                            controller.firstChannel = channels;
                            controllers.Add(controller);
                            channels += controller.Channels();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Exact name match; a null name or no match gives null, and with duplicate names the
        /// earliest in file order wins.
        /// </summary>
        public Controller? FindController(string? name)
        {
            if( name == null)
            {
                return null;
            }

            foreach (Controller controller in controllers)
            {
                if( controller.name == name)
                {
                    return controller;
                }
            }
            return null;
        }

        /// <summary>
        /// The same lookup by exact IP string; the first match wins.
        /// </summary>
        internal Controller? FindControllerUsingIP(string ip)
        {
            foreach (Controller controller in controllers)
            {
                if (controller.ip == ip)
                {
                    return controller;
                }
            }
            return null;
        }
    }
}
