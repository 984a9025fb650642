/*
 * Loads a controller settings XML file into nested Settings, Universes, Strings and SerialOutputs
 * objects, where each constructor reads its own element's attributes through SafeReadInt or
 * SafeReadString and then builds its child elements. The same objects can be edited in code
 * (SetInputs, AddSerial, AddString), written back as XML by the Serialise methods that Save chains
 * together, or mapped onto a FalconV4 object by Convert. Upload sends them to a controller as a
 * fixed series of form posts through SendData. That series is board mode, then inputs, then pixel
 * strings (after UpdateBanks recomputes bank sizes), then serial outputs, and it stops at the
 * first failed post. Network reads the controller's configuration page separately and posts new
 * network settings. All instance methods share the one settings field, so inputs must be set
 * before strings or serial outputs are added, because channel lookups walk the current input list.
 */
using System;
using System.IO;
using System.Xml;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using Spectre.Console;

namespace FalconMgr
{
    /// <summary>
    /// Every editing, saving, converting and uploading instance method works through the single
    /// settings field.
    /// </summary>
    class FalconV3
    {
        /// <summary>
        /// Set from FileInfo.DirectoryName when a file is loaded, and replaced with "." when that
        /// is null.
        /// </summary>
        private string directory;
        private string baseFilename;
        /// <summary>
        /// Stays null when the loaded document has no top-level settings element; Save and Upload
        /// check for that and fail.
        /// </summary>
        private Settings settings;

    /// <summary>
    /// Holds one un element; u, s, l and t default to 1, 0, 512 and 0 when the attribute is
    /// missing.
    /// </summary>
    public class Input
        {
            public int u { get; set; } = 1;
            public int s { get; set; }
            public int l { get; set; } = 512;
            public int t { get; set; }
            /// <summary>
            /// Any attribute that is missing keeps the default above; a value that is not an
            /// integer makes Int32.Parse throw, and the FalconV3 constructor reports that as a
            /// parse failure.
            /// </summary>
            public Input(XmlNode node)
            {
                u = SafeReadInt(node, "u", u);
                s = SafeReadInt(node, "s", s);
                l = SafeReadInt(node, "l", l);
                t = SafeReadInt(node, "t", t);
            }
            /// <summary>
            /// Maps the protocol to the t codes that FirstProtocol reverses: E131 0, ARTNET 1, ZCPP
            /// 2, DDP 3. Any other enum value leaves t at 0.
            /// </summary>
            public Input(InputProtocol protocol, int universe, int universeSize, int firstChannel)
            {
                u = universe;
                switch(protocol)
                {
                    case InputProtocol.E131: t = 0; break;
                    case InputProtocol.DDP: t = 3; break;
                    case InputProtocol.ARTNET: t = 1; break;
                    case InputProtocol.ZCPP: t = 2; break;
                }
                l = universeSize;
                s = firstChannel;
            }

        /// <summary>
        /// Uses the same attribute names Input(XmlNode) reads, so serialising and reloading keeps
        /// all four values.
        /// </summary>
        public string Serialise()
            {
                return "<un  u='" + u + "' s='" + s + "' l='" + l + "' t='" + t + "' />";
            }
        }
        /// <summary>
        /// The channel helpers below treat the inputs as consecutive blocks in list order, each one
        /// l channels long, with channel 0 the first channel of the first input.
        /// </summary>
        public class Universes
        {
            public int z { get; set; } = 16;
            public int a { get; set; }
            public int B { get; set; } = 5;
            public int p { get; set; } = 5;
            public List<Input> un { get; set; } = new List<Input>();
            /// <summary>
            /// Keeps only un children and keeps them in document order; that order decides the
            /// results of Universe, StartChannel and Absolute.
            /// </summary>
            public Universes(XmlNode node)
            {
                z = SafeReadInt(node, "z", z);
                a = SafeReadInt(node, "a", a);
                B = SafeReadInt(node, "B", B);
                p = SafeReadInt(node, "p", p);
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "un")
                    {
                        un.Add(new Input(child));
                    }
                }
            }
            public Universes()
            {
             }

        /// <summary>
        /// Writes the header attributes and then every input in list order; the result is an XML
        /// fragment that Settings.Serialise wraps.
        /// </summary>
        public string Serialise()
            {
                string val = "<universes  z='" + z + "' a='" + a + "' B='" + B + "' p='" + p + "'>";
                foreach (Input input in un)
                {
                    val += input.Serialise();
                }
                val += "</universes>";
                return val;
            }

            /// <summary>
            /// Subtracts each input's length until the remaining offset falls inside one, then
            /// returns that input's u. With two 512-channel inputs, channel 512 fails the first
            /// test (512 &gt; 512 is false), leaves 0, and returns the second input's u. A channel
            /// past the total, or an empty list, returns 0.
            /// </summary>
            public int Universe(int sc)
            {
                foreach(Input i in un)
                {
                    if (i.l > sc)
                        return i.u;
                    sc -= i.l;
                }
                return 0;
            }
            /// <summary>
            /// Walks the inputs exactly as Universe does but returns the remaining offset inside
            /// the matching input. It returns 0 both for the first channel of an input and for a
            /// channel past the end, so the two cases cannot be told apart from the result.
            /// </summary>
            public int StartChannel(int sc)
            {
                foreach (Input i in un)
                {
                    if (i.l > sc)
                        return sc;
                    sc -= i.l;
                }
                return 0;
            }

            /// <summary>
            /// Sums the lengths of the inputs that come before the first one whose u matches, then
            /// adds sc. With inputs u=1 and u=2 of 512 channels each, Absolute(2, 10) gives 522. An
            /// unknown universe gives 0.
            /// </summary>
            public int Absolute(int u, int sc = 0)
            {
                int cumulative = 0;
                foreach (Input i in un)
                {
                    if (i.u == u)
                        return cumulative + sc;
                    cumulative += i.l;
                }
                return 0;
            }

            public int Count()
            {
                return un.Count();
            }
            /// <summary>
            /// First, FirstSize and FirstChannel read only un[0] and return 0 for an empty list;
            /// Convert uses them to describe all inputs by the first one.
            /// </summary>
            public int First()
            {
                if (Count() == 0)
                    return 0;
                return un[0].u;
            }
            public int FirstSize()
            {
                if (Count() == 0)
                    return 0;
                return un[0].l;
            }
            public int FirstChannel()
            {
                if (Count() == 0)
                    return 0;
                return un[0].s;
            }
            /// <summary>
            /// Reverses the t codes set by the Input constructor; an empty list or an unknown code
            /// falls back to E131.
            /// </summary>
            public InputProtocol FirstProtocol()
            {
                if (Count() == 0)
                    return InputProtocol.E131;
                switch (un[0].t)
                {
                    case 0: return InputProtocol.E131;
                    case 1: return InputProtocol.ARTNET;
                    case 2: return InputProtocol.ZCPP;
                    case 3: return InputProtocol.DDP;
                    default: return InputProtocol.E131;
                }
            }
        }
        /// <summary>
        /// Holds one so element; the property initialisers are the defaults for missing attributes
        /// and for padding entries created by AddSerial.
        /// </summary>
        public class SerialOutput
        {
            public int t { get; set; }
            public int b { get; set; } = 4;
            public int sb { get; set; } = 1;
            public int u { get; set; } = 1;
            public int us { get; set; }
            public int s { get; set; }
            public int m { get; set; } = 1;
            public int g { get; set; }
            public int i { get; set; } = 12;
            public int e { get; set; } = 1;

            public SerialOutput(XmlNode node)
            {
                t = SafeReadInt(node, "t", t);
                b = SafeReadInt(node, "b", b);
                sb = SafeReadInt(node, "sb", sb);
                u = SafeReadInt(node, "u", u);
                us = SafeReadInt(node, "us", us);
                s = SafeReadInt(node, "s", s);
                m = SafeReadInt(node, "m", m);
                g = SafeReadInt(node, "g", g);
                i = SafeReadInt(node, "i", i);
                e = SafeReadInt(node, "e", e);
            }
            public SerialOutput()
            {
            }
            public string Serialise()
            {
                return "<so  t='" + t + "' b='" + b + "' sb='" + sb + "' u='" + u + "' us='" + us + "' s='" + s +
                    "' m='" + m + "' g='" + g + "' i='" + i + "' e='" + e + "' />";
            }
            /// <summary>
            /// An m of 0 gives INVALID whatever t holds; otherwise t codes 0, 1 and 2 map to DMX,
            /// PIXELNET and RENARD, and any other code is INVALID.
            /// </summary>
            public SerialProtocol GetSerialProtocol()
            {
                if (m == 0)
                    return SerialProtocol.INVALID;
                switch(t)
                {
                    case 0: return SerialProtocol.DMX;
                    case 1: return SerialProtocol.PIXELNET;
                    case 2: return SerialProtocol.RENARD;
                }
                return SerialProtocol.INVALID;
            }

            /// <summary>
            /// Maps the b code to a baud rate; codes outside 0 to 5 return 250000, the same rate as
            /// the default code 4.
            /// </summary>
            public int GetSpeed()
            {
                switch (b)
                {
                    case 0: return 19200;
                    case 1: return 38400;
                    case 2: return 57600;
                    case 3: return 115200;
                    case 4: return 250000;
                    case 5: return 1000000;
                }
                return 250000;
            }
        }
        /// <summary>
        /// Wraps the list of serial outputs; AddSerial grows it so that the list index matches the
        /// port number.
        /// </summary>
        public class SerialOutputs
        {
            public List<SerialOutput> so { get; set; } = new List<SerialOutput>();

            /// <summary>
            /// Serial outputs are stored under so elements, as Serialise writes them.
            /// </summary>
            public SerialOutputs(XmlNode node)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "so")
                    {
                        so.Add(new SerialOutput(child));
                    }
                }
            }
            public SerialOutputs()
            {
            }
            /// <summary>
            /// Writes the outputs in list order inside a serialoutputs element, the element name
            /// the Settings constructor looks for.
            /// </summary>
            public string Serialise()
            {
                string val = "<serialoutputs>";
                foreach (SerialOutput output in so)
                {
                    val += output.Serialise();
                }
                val += "</serialoutputs>";
                return val;
            }
        }
        /// <summary>
        /// Holds one vs element. Colour order, gamma, brightness and pixel protocol are stored as
        /// small integer codes in o, ga, b and t, and the Get and Set pairs below convert between
        /// those codes and typed values. CompareTo orders strings by p, then sr, then si.
        /// </summary>
        public class VirtualString : IComparable<VirtualString>
        {
            public string y { get; set; } = "";
            public int p { get; set; }
            public int u { get; set; }
            public int us { get; set; }
            public int s { get; set; }
            public int c { get; set; }
            public int g { get; set; } = 1;
            public int t { get; set; }
            public int d { get; set; }
            public int o { get; set; }
            public int n { get; set; }
            public int z { get; set; }
            public int b { get; set; }
            public int bl { get; set; }
            public int ga { get; set; }
            public int e { get; set; } = 1;
            public int sr { get; set; }
            public int si { get; set; }

            /// <summary>
            /// Codes 0 to 5 follow the order of the cases; any other stored code reads back as RGB.
            /// </summary>
            public ColourOrder GetColourOrder()
            {
                switch (o)
                {
                    case 0: return ColourOrder.RGB;
                    case 1: return ColourOrder.RBG;
                    case 2: return ColourOrder.GRB;
                    case 3: return ColourOrder.GBR;
                    case 4: return ColourOrder.BRG;
                    case 5: return ColourOrder.BGR;
                }
                return ColourOrder.RGB;
            }

            /// <summary>
            /// An enum value not among the six cases leaves o unchanged.
            /// </summary>
            public void SetColourOrder(ColourOrder o)
            {
                switch (o)
                {
                    case ColourOrder.RGB: this.o = 0; break;
                    case ColourOrder.RBG: this.o = 1; break;
                    case ColourOrder.GRB: this.o = 2; break;
                    case ColourOrder.GBR: this.o = 3; break;
                    case ColourOrder.BRG: this.o = 4; break;
                    case ColourOrder.BGR: this.o = 5; break;
                }
            }
            /// <summary>
            /// Unknown codes read back as 1.0, the same as code 0.
            /// </summary>
            public float GetGamma()
            {
                switch (ga)
                {
                    case 0: return 1.0f;
                    case 1: return 2.0f;
                    case 2: return 2.3f;
                    case 3: return 2.5f;
                    case 4: return 2.8f;
                    case 5: return 3.0f;
                }
                return 1.0f;
            }
            /// <summary>
            /// Picks the nearest table value by using midpoints as thresholds. For example, 2.2 is
            /// not below 2.15 but is below 2.4, so ga becomes 2 and GetGamma returns 2.3.
            /// </summary>
            public void SetGamma(float g)
            {
                if (g < 1.5)
                    ga = 0;
                else if (g < 2.15)
                    ga = 1;
                else if (g < 2.4)
                    ga = 2;
                else if (g < 2.65)
                    ga = 3;
                else if (g < 2.9)
                    ga = 4;
                else
                    ga = 5;
            }
            /// <summary>
            /// Code 0 is 100 percent; each step down lowers it by 5 until 60, then by 10 down to 10
            /// at code 13. Unknown codes read back as 100.
            /// </summary>
            public int GetBrightness()
            {
                switch (b)
                {
                    case 0: return 100;
                    case 1: return 95;
                    case 2: return 90;
                    case 3: return 85;
                    case 4: return 80;
                    case 5: return 75;
                    case 6: return 70;
                    case 7: return 65;
                    case 8: return 60;
                    case 9: return 50;
                    case 10: return 40;
                    case 11: return 30;
                    case 12: return 20;
                    case 13: return 10;
                }
                return 100;
            }
            /// <summary>
            /// Rounds a percentage to the nearest table entry. For example, 72 is not below 68 but
            /// is below 73, so b becomes 6, which GetBrightness reads back as 70. Anything below 15
            /// gives 10 percent, and 98 or more gives 100.
            /// </summary>
            public void SetBrightness(int br)
            {
                if (br < 15)
                    b = 13;
                else if (br < 25)
                    b = 12;
                else if (br < 35)
                    b = 11;
                else if (br < 45)
                    b = 10;
                else if (br < 55)
                    b = 9;
                else if (br < 63)
                    b = 8;
                else if (br < 68)
                    b = 7;
                else if (br < 73)
                    b = 6;
                else if (br < 78)
                    b = 5;
                else if (br < 83)
                    b = 4;
                else if (br < 88)
                    b = 3;
                else if (br < 93)
                    b = 2;
                else if (br < 98)
                    b = 1;
                else
                    b = 0;
            }
            /// <summary>
            /// There is no case for code 13, so 13 and every other unlisted code read back as
            /// WS2811.
            /// </summary>
            public PixelProtocol GetProtocol()
            {
                switch (t)
                {
                    case 0: return PixelProtocol.WS2811;
                    case 1: return PixelProtocol.TM18XX;
                    case 2: return PixelProtocol.LX1203;
                    case 3: return PixelProtocol.WS2801;
                    case 4: return PixelProtocol.TLS3001;
                    case 5: return PixelProtocol.LPD6803;
                    case 6: return PixelProtocol.GECE;
                    case 7: return PixelProtocol.LPD8806;
                    case 8: return PixelProtocol.APA102;
                    case 9: return PixelProtocol._1903;
                    case 10: return PixelProtocol.DM412;
                    case 11: return PixelProtocol._9813;
                    case 12: return PixelProtocol.UCS2903;
                    case 14: return PixelProtocol.TM1814A;
                }
                return PixelProtocol.WS2811;
            }
            /// <summary>
            /// Reverses GetProtocol, so code 13 is never produced; a protocol not listed leaves t
            /// unchanged.
            /// </summary>
            public void SetProtocol(PixelProtocol protocol)
            {
                switch (protocol)
                {
                    case PixelProtocol.WS2811: t = 0; break;
                    case PixelProtocol.TM18XX: t = 1; break;
                    case PixelProtocol.LX1203: t =2; break;
                    case PixelProtocol.WS2801: t = 3; break;
                    case PixelProtocol.TLS3001: t = 4; break;
                    case PixelProtocol.LPD6803: t = 5; break;
                    case PixelProtocol.GECE: t = 6; break;
                    case PixelProtocol.LPD8806: t = 7; break;
                    case PixelProtocol.APA102: t = 8; break;
                    case PixelProtocol._1903: t = 9; break;
                    case PixelProtocol.DM412: t = 10; break;
                    case PixelProtocol._9813: t = 11; break;
                    case PixelProtocol.UCS2903: t = 12; break;
                    case PixelProtocol.TM1814A: t = 14; break;
                }
            }
            /// <summary>
            /// Reads every attribute through the safe readers, so a missing attribute keeps the
            /// default above, such as g 1 or e 1.
            /// </summary>
            public VirtualString(XmlNode node)
            {
                y = SafeReadString(node, "y", y);
                p = SafeReadInt(node, "p", p);
                u = SafeReadInt(node, "u", u);
                us = SafeReadInt(node, "us", us);
                s = SafeReadInt(node, "s", s);
                c = SafeReadInt(node, "c", c);
                g = SafeReadInt(node, "g", g);
                t = SafeReadInt(node, "t", t);
                d = SafeReadInt(node, "d", d);
                o = SafeReadInt(node, "o", o);
                n = SafeReadInt(node, "n", n);
                z = SafeReadInt(node, "z", z);
                b = SafeReadInt(node, "b", b);
                bl = SafeReadInt(node, "bl", bl);
                ga = SafeReadInt(node, "ga", ga);
                sr = SafeReadInt(node, "sr", sr);
                si = SafeReadInt(node, "si", si);
                e = SafeReadInt(node, "e", e);
            }
            /// <summary>
            /// Converts typed arguments into the stored codes: the booleans become 0 or 1,
            /// brightness is a percentage rounded by SetBrightness, gamma is a float rounded by
            /// SetGamma, and e is set to 1.
            /// </summary>
            public VirtualString(string y, int p, int u, int us, int s, int c, int g, PixelProtocol t, bool d, ColourOrder o, int n, int z, int b, bool bl, float ga, int sr, int si)
            {
                this.y = y;
                this.p = p;
                this.u = u;
                this.us = us;
                this.s = s;
                this.c = c;
                this.g = g;
                SetProtocol(t);
                this.d = d ? 1 : 0;
                SetColourOrder(o);
                this.n = n;
                this.z = z;
                SetBrightness(b);
                this.bl = bl ? 1 : 0;
                SetGamma(ga);
                this.sr = sr;
                this.si = si;
                this.e = 1;
            }

            /// <summary>
            /// A null argument sorts first. For example, p=0, sr=1, si=0 sorts after p=0, sr=0,
            /// si=5, because sr is compared before si.
            /// </summary>
            public int CompareTo(VirtualString compareVS)
            {
                if (compareVS == null)
                    return 1;
                else
                {
                    if (p == compareVS.p)
                    {
                        if (sr == compareVS.sr)
                            return si.CompareTo(compareVS.si);
                        return sr.CompareTo(compareVS.sr);

                    }
                    return p.CompareTo(compareVS.p);
                }
            }

            public string Serialise()
            {
                // The name is cut to 30 characters, then escaped for the quoted attribute.
                return "<vs  y='" + System.Security.SecurityElement.Escape(y.Substring(0, Math.Min(y.Length, 30))) +
                    "' p='" + p + "' u='" + u + "' us='" + us + "' s='" + s + "' c='" + c + "' g='" + g + "' t='" + t + "' d='" + d + "' o='" + o +
                    "' n='" + n + "' z='" + z + "' b='" + b + "' bl='" + bl + "' ga='" + ga + "' sr='" + sr + "' si='" + si + "' e='" + e + "' />";
            }
        }
        /// <summary>
        /// k0, k1 and k2 are read from the strings element, but Serialise does not write them back;
        /// UpdateBanks recomputes them before Upload posts them.
        /// </summary>
        public class Strings
        {
            public int c { get; set; } = 24;
            public int p { get; set; } = 5;
            public int m { get; set; }
            public int a { get; set; }
            public List<VirtualString> vs { get; set; } = new List<VirtualString>();
            public int k0 { get; set; }
            public int k1 { get; set; }
            public int k2 { get; set; }

            /// <summary>
            /// Uses List.Sort with VirtualString.CompareTo, giving port, receiver, index order; the
            /// XML constructor and Convert both call it.
            /// </summary>
            public void Sort()
            {
                vs.Sort();
            }
            /// <summary>
            /// Sorts after reading, so vs is in port order whatever the order in the document.
            /// </summary>
            public Strings(XmlNode node)
            {
                c = SafeReadInt(node, "c", c);
                p = SafeReadInt(node, "p", p);
                m = SafeReadInt(node, "m", m);
                a = SafeReadInt(node, "a", a);
                k0 = SafeReadInt(node, "k0", k0);
                k1 = SafeReadInt(node, "k1", k1);
                k2 = SafeReadInt(node, "k2", k2);
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "vs")
                    {
                        vs.Add(new VirtualString(child));
                    }
                }
                Sort();
            }
            public Strings()
            {
            }
            /// <summary>
            /// Returns the highest p plus one, so ports 0 and 3 give 4 even if ports 1 and 2 are
            /// unused; an empty list gives 0.
            /// </summary>
            public int GetPortCount()
            {
                int m = -1;
                foreach(VirtualString v in vs)
                {
                    if (v.p > m)
                        m = v.p;
                }
                return m + 1;
            }
            /// <summary>
            /// Adds up c per port in a 48-slot array and takes the largest port total in each group
            /// of 16 ports as k0, k1 and k2. The highest bank in use is then set to whatever
            /// remains of 1024, and m is set to 0, 1 or 2. For example, with the highest port 20
            /// and a busiest port 0 to 15 of 100, k1 becomes 924 and m becomes 1.
            /// </summary>
            public void UpdateBanks()
            {
                k0 = 0;
                k1 = 0;
                k2 = 0;
                int numPorts = 0;

                int[] bank = new int[48];

                foreach (VirtualString v in vs)
                {
                    numPorts = Math.Max(numPorts, v.p + 1);
                    bank[v.p] += v.c;
                }
                int i = 0;
                foreach(int b in bank)
                {
                    if (i < 16)
                        k0 = Math.Max(k0, b);
                    else if (i < 32)
                        k1 = Math.Max(k1, b);
                    else
                        k2 = Math.Max(k2, b);
                    i++;
                }
                if (numPorts > 32)
                {
                    k2 = 1024 - k1 - k0;
                    m = 2;
                }
                else if (numPorts > 16)
                {
                    k1 = 1024 - k0;
                    m = 1;
                }
                else
                {
                    k0 = 1024;
                    m = 0;
                }
            }

            /// <summary>
            /// Writes c, p, m and a, then each string in the current list order.
            /// </summary>
            public string Serialise()
            {
                string val = "<strings c='" + c + "' p='" + p + "' m='" + m + "' a='" + a + "'>";
                foreach (VirtualString virtualString in vs)
                {
                    val += virtualString.Serialise();
                }
                val += "</strings>";
                return val;
            }
            /// <summary>
            /// An a of 0 gives ABSOLUTE and every other value gives UNISC. This reads strings.a,
            /// while FalconV3.GetAddressingMode reads universes.a.
            /// </summary>
            public AddressingMode GetAddressingMode()
            {
                switch(a)
                {
                    case 0: return AddressingMode.ABSOLUTE;
                    case 1: return AddressingMode.UNISC;
                }
                return AddressingMode.UNISC;
            }
        }
        /// <summary>
        /// The root of the model; a section missing from the file keeps its empty default instance.
        /// </summary>
        public class Settings
        {
            public Universes universes { get; protected set; } = new Universes();
            public Strings strings { get; protected set; } = new Strings();
            public SerialOutputs serialoutputs { get; protected set; } = new SerialOutputs();
            /// <summary>
            /// Child elements with other names are ignored, and a repeated section element replaces
            /// the one read before it.
            /// </summary>
            public Settings(XmlNode node)
            {
                foreach (XmlNode child in node.ChildNodes)
                {
                    if (child.Name == "universes")
                    {
                        universes = new Universes(child);
                    }
                    else if (child.Name == "strings")
                    {
                        strings = new Strings(child);
                    }
                    else if (child.Name == "serialoutputs")
                    {
                        serialoutputs = new SerialOutputs(child);
                    }
                }
            }

        /// <summary>
        /// Writes an XML declaration with a CRLF, then a settings root with version 1, then the
        /// three sections in this fixed order.
        /// </summary>
        public string Serialise()
            {
                return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                           "<settings version='1'>" +
                                universes.Serialise() +
                                strings.Serialise() +
                                serialoutputs.Serialise() +
                  "</settings>";
             }

            public AddressingMode GetAddressingMode()
            {
                return strings.GetAddressingMode();
            }
            public Settings()
            {
            }
        }
        /// <summary>
        /// Returns def when the node, its attribute collection or the named attribute is missing.
        /// Otherwise it parses with Int32.Parse, which throws on text that is not a number or out
        /// of range instead of returning def.
        /// </summary>
        static public int SafeReadInt(XmlNode node, string attr, int def)
        {
            if (node == null)
                return def;

            if (node.Attributes == null)
                return def;

            if (node.Attributes.GetNamedItem(attr) == null)
                return def;

            if (node.Attributes.GetNamedItem(attr)?.Value == null)
                return def;

            return Int32.Parse(node.Attributes.GetNamedItem(attr)?.Value);
        }
        /// <summary>
        /// Follows the same checks as SafeReadInt but returns the raw text, so an attribute that is
        /// present but empty yields an empty string, not def.
        /// </summary>
        static public string SafeReadString(XmlNode node,
           string attr, string def)
        {
            if (node == null)
                return def;

            if (node.Attributes == null)
                return def;

            if (node.Attributes.GetNamedItem(attr) == null)
                return def;

            if (node.Attributes.GetNamedItem(attr)?.Value == null)
                return def;

            return node.Attributes.GetNamedItem(attr)?.Value;
        }

    /// <summary>
    /// Becomes true once loading and parsing both finish without an exception, even when no
    /// settings element was found and settings stays null.
    /// </summary>
    public bool valid { get; protected set; }

        /// <summary>
        /// A load failure (missing file or malformed XML) or a parse failure (for example a
        /// non-integer attribute) is printed and leaves valid false.
        /// </summary>
        public FalconV3(string filename, bool trace)
        {
            valid = false;
            FileInfo fin = new FileInfo(filename);
            this.baseFilename = fin.Name;
            this.directory = fin.DirectoryName;
            if (directory == null)
                directory = ".";

            XmlDocument doc = new XmlDocument();

            //load the file
            try
            {
                doc.Load(filename);
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Failed to load xml file: " + e.Message);
                return;
            }
            try
            {
                // Only top-level nodes are examined; the XML declaration and comments have other
                // names and are skipped.
                foreach (XmlNode node in doc.ChildNodes)
                {
                    if (node.Name == "settings")
                    {
                        settings = new Settings(node);
                    }
                }
            }
            catch(Exception e)
            {
                System.Console.WriteLine("Failed to parse xml file: " + e.Message);
                return;
            }
            valid = true;
        }
        /// <summary>
        /// Starts from an empty Settings with default values, ready for SetInputs, AddString and
        /// AddSerial.
        /// </summary>
        public FalconV3()
        {
            settings = new Settings();
        }

        /// <summary>
        /// Returns false when there are no settings or the write throws. StreamWriter's default
        /// UTF-8 encoding matches the declaration that Serialise writes.
        /// </summary>
        public bool Save(string filename)
        {
            if (settings == null)
            {
                return false;
            }
            var saveText = settings.Serialise();
            try
            {
                System.IO.StreamWriter sw = new System.IO.StreamWriter(filename);
                sw.Write(saveText);
                sw.Close();
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Failed to save xml file: " + e.Message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Builds a FalconV4 from the current settings. Inputs are described by their count plus
        /// the first input's protocol, universe, size and channel. Only the first serial output
        /// whose protocol is DMX or RENARD is carried over. Strings are sorted and then added with
        /// fixed 0 and 1 as the last two arguments.
        /// </summary>
        public FalconV4 Convert()
        {
            FalconV4 converted = new FalconV4();

            // Address Mode
            converted.SetAddressingMode(settings.GetAddressingMode());
            // universes.B is passed as the blanking time, and the port count is the highest string
            // port plus one.
            converted.SetBlankingTime(settings.universes.B);
            converted.SetPortCount(settings.strings.GetPortCount());

            // Inputs
            converted.SetInputs(settings.universes.Count(), settings.universes.FirstProtocol(), settings.universes.First(), 
                settings.universes.FirstSize(), settings.universes.FirstChannel(), true);

            // Serial
            bool found = false;
            // found stops later matches from replacing the first usable output; PIXELNET and
            // INVALID outputs are skipped.
            foreach (SerialOutput serialOutput in settings.serialoutputs.so)
            {
                if (!found)
                {
                    if ((serialOutput.GetSerialProtocol() == SerialProtocol.DMX) || (serialOutput.GetSerialProtocol() == SerialProtocol.RENARD))
                    {
                        found = true;
                        converted.SetSerial(serialOutput.GetSerialProtocol(), serialOutput.GetSpeed(), serialOutput.s);
                    }
                }
            }

            // Virtual strings
            settings.strings.Sort();
            // Clears the strings on the new object first, so it ends up holding only the strings
            // added below, in sorted order.
            converted.ClearStrings();
            foreach(VirtualString virtualString in settings.strings.vs)
            {
                converted.AddString(virtualString.p, virtualString.sr, virtualString.si, virtualString.GetProtocol(), virtualString.y, virtualString.c, virtualString.s, virtualString.g,
                    virtualString.z, virtualString.GetGamma(), virtualString.GetBrightness(), virtualString.d == 1, virtualString.bl == 1, virtualString.GetColourOrder(),
                    virtualString.n, 0, 1);
            }
            return converted;
        }

        /// <summary>
        /// An index of -1 stores the bare name; otherwise the index is appended, so ("c", 3, v)
        /// sets key "c3". An existing key is overwritten.
        /// </summary>
        private void AddIntData(Dictionary<string, string> data, string name, int index, int value)
        {
            if (index == -1)
                data[name] = value.ToString();
            else
                data[name + index.ToString()] = value.ToString();
        }
        /// <summary>
        /// When fpp is empty the post goes straight to the controller; otherwise it goes through
        /// the proxy path. PostAsync(...).Result blocks and wraps network errors in
        /// AggregateException. A network error or a non-success status returns false.
        /// </summary>
        private static bool SendData(string ip, string page, Dictionary<string, string> data, bool trace, string fpp)
        {
            using (HttpClient client = new HttpClient())
            {
                var content = new FormUrlEncodedContent(data);

                HttpResponseMessage message;
                string url = "";
                if (fpp == "")
                    url = "http://" + ip + "/" + page;
                else
                    url = "http://" + fpp + "/proxy/" + ip + "/" + page;

                if (trace) {
                    Console.WriteLine(url);


                    foreach (var val in data)
                    {
                        System.Console.WriteLine("   " + val.Key + "=" + val.Value);
                    }
                }
                // Markup writes no newline, so the " ... ok." or failure text printed below ends
                // up on the same console line.
                AnsiConsole.Markup("[blue]   Sending " + url + "[/]");

                try
                {
                    message = client.PostAsync(url, content).Result;
                }
                catch (AggregateException e)
                {
                    AnsiConsole.MarkupLine("[red] ... failed. " + (e.InnerException ?? e).Message.EscapeMarkup() + "[/]");
                    return false;
                }
                if (message.IsSuccessStatusCode)
                {
                    AnsiConsole.MarkupLine("[blue] ... ok.[/]");
                    return true;
                }
                else
                {
                    AnsiConsole.MarkupLine("[red] ... failed.[/]");
                    AnsiConsole.MarkupLine("[red]Failed to send data to " + url + ".[/]");
                    return false;
                }
            }
        }
        /// <summary>
        /// Replaces every input with count consecutive universes starting at firstUniverse and sets
        /// z to count. For example, count 3, size 510, keepChannels true and firstChannel 0 give s
        /// values 0, 510 and 1020; with keepChannels false the offsets start at 0 whatever
        /// firstChannel is.
        /// </summary>
        public void SetInputs(int count, InputProtocol protocol, int firstUniverse, int universeSize, int firstChannel, bool keepChannels)
        {
            settings.universes.z = count;
            settings.universes.un.Clear();
            for (int i = 0; i < count; i++)
            {
                settings.universes.un.Add(new Input(protocol, firstUniverse + i, universeSize, keepChannels ? (firstChannel + i * universeSize) : i*universeSize));
            }
        }
        /// <summary>
        /// The list is padded with default outputs so that the index equals the port. Renard is
        /// stored as type 2 and any other protocol but DMX as type 1, both at speed code 0. DMX is
        /// stored as type 0 at speed code 4.
        /// </summary>
        public void AddSerial(int port, int startChannel, SerialProtocol protocol)
        {
            while (settings.serialoutputs.so.Count < (port + 1))
            {
                settings.serialoutputs.so.Add(new SerialOutput());
            }
            settings.serialoutputs.so[port].t = protocol == SerialProtocol.RENARD ? 2 : protocol != SerialProtocol.DMX ? 1 : 0;
            settings.serialoutputs.so[port].b = protocol == SerialProtocol.DMX ? 4 : 0;
            // startChannel is resolved against the current inputs, so inputs must be set first; a
            // channel past all inputs stores u 0 and s 0.
            settings.serialoutputs.so[port].u = settings.universes.Universe(startChannel);
            settings.serialoutputs.so[port].s = settings.universes.StartChannel(startChannel);
        }

        /// <summary>
        /// Replaces every input with a single universe 1 of the given size, starting at channel
        /// first.
        /// </summary>
        public void SetInputProtocol(InputProtocol protocol, int first, int size)
        {
            SetInputs(1, protocol, 1, size, first, true);
        }

        /// <summary>
        /// Reads universes.a, not strings.a: a value of 0 means ABSOLUTE and anything else means
        /// UNISC. AddString uses this to choose how it stores channels.
        /// </summary>
        public AddressingMode GetAddressingMode()
        {
            if (settings.universes.a != 0)
                return AddressingMode.UNISC;
            return AddressingMode.ABSOLUTE;
        }

        /// <summary>
        /// Appends the string without sorting; Upload posts strings in list order, while Convert
        /// and the XML constructor sort them. The inputs must already be set, because the channel
        /// is resolved through them.
        /// </summary>
        public void AddString(int port, int smartReceiver, int stringIndex, PixelProtocol protocol, string name, int nodes, int startChannel, int group, int zigZag, float gamma,
            int brightness, bool reverse, bool blank, ColourOrder colourOrder, int startNulls, int endNulls, int modelCount)
        {
            // Universe() yields the u value of the input holding the channel. Example: with
            // 512-channel inputs 1 and 2, startChannel 600 gives universe 2 and sc 88.
            int universe = settings.universes.Universe(startChannel);
            int sc = settings.universes.StartChannel(startChannel);

            // In ABSOLUTE mode the global startChannel is stored as both us and s, and a
            // modelCount of 0 stores universe 0. Otherwise us holds the offset inside the
            // universe.
            if (GetAddressingMode() == AddressingMode.ABSOLUTE)
            {
                settings.strings.vs.Add(new VirtualString(name, port, (modelCount == 0) ? 0 : universe, startChannel, startChannel, nodes, group, protocol, reverse,
                    colourOrder, startNulls, zigZag, brightness, blank, gamma, smartReceiver, stringIndex));
            }
            else
            {
                settings.strings.vs.Add(new VirtualString(name, port, universe, sc, startChannel, nodes, group, protocol, reverse,
                    colourOrder, startNulls, zigZag, brightness, blank, gamma, smartReceiver, stringIndex));
            }
            // Keeps c equal to the number of strings after every add.
            settings.strings.c = settings.strings.vs.Count;
        }

        /// <summary>
        /// Returns 0 when every post succeeds and 2 when there are no settings or any post fails,
        /// stopping at the first failure. The mode argument is used only to decide whether to wait
        /// for a reboot.
        /// </summary>
        public int Upload(string ip, bool trace, int mode, string fpp)
        {
            if (settings == null)
            {
                return 2;
            }

            AnsiConsole.MarkupLine("[blue]Uploading to V3 " + ip + ".[/]");
            var receiveData = new Dictionary<string, string>();

            // set board to mode 
            if (settings.universes.un.Count > 0)
            {
                // Picks the mode fields from the first input's t code: 0 or 1 post c 0 and d 1, 3
                // posts c 64 and d = s + 1, and 2 posts c 16 and d 1. Any other code posts neither
                // field.
                if ((settings.universes.un[0].t == 0) || (settings.universes.un[0].t == 1))
                { // e1.31 or ARTNET
                    AddIntData(receiveData, "c", -1, 0);
                    AddIntData(receiveData, "d", -1, 1);
                }
                else if (settings.universes.un[0].t == 3)
                { // ddp
                    AddIntData(receiveData, "c", -1, 64);
                    AddIntData(receiveData, "d", -1, settings.universes.un[0].s + 1);
                }
                else if (settings.universes.un[0].t == 2)
                { // zcpp
                    AddIntData(receiveData, "c", -1, 16);
                    AddIntData(receiveData, "d", -1, 1);
                }
                AnsiConsole.MarkupLine("[blue]   Setting board mode.[/]");
                if (!SendData(ip, "index.htm", receiveData, trace, fpp)) {
                    return 2;
                }
            }
            // A reboot wait is only needed when the requested mode differs from the first input's
            // stored type; with no inputs no mode was posted.
            if (settings.universes.un.Count > 0 && mode != settings.universes.un[0].t)
            {
                AnsiConsole.MarkupLine("[yellow]   Controller is rebooting (20 secs).[/]");
                // Blocks the calling thread for 20 seconds before the inputs are posted.
                Thread.Sleep(20000);
            }

            // receiveData is not cleared after the mode post, so its c and d entries go out again
            // with these fields; per-input keys are indexed (c0, c1 and so on), so they do not
            // overwrite c.
            AddIntData(receiveData, "z", -1, settings.universes.un.Count);
            AddIntData(receiveData, "a", -1, settings.universes.a);
            AddIntData(receiveData, "B", -1, settings.universes.B);

            for (int i = 0; i < settings.universes.un.Count; i++)
            {
                AddIntData(receiveData, "u", i, settings.universes.un[i].u);
                // Stored channel values start at 0, and each posted channel adds one to them.
                AddIntData(receiveData, "c", i, settings.universes.un[i].s + 1);
                AddIntData(receiveData, "s", i, settings.universes.un[i].l);
                AddIntData(receiveData, "t", i, settings.universes.un[i].t);
            }
            AnsiConsole.MarkupLine("[blue]   Sending inputs.[/]");
            if (!SendData(ip, "E131.htm", receiveData, trace, fpp))
                return 2;

            receiveData.Clear();
            // Must run before k0, k1, k2 and m are read below, because those values come from the
            // current strings.
            settings.strings.UpdateBanks();
            AddIntData(receiveData, "S", -1, settings.strings.vs.Count);
            AddIntData(receiveData, "a", -1, settings.strings.a);
            AddIntData(receiveData, "m", -1, settings.strings.m);
            AddIntData(receiveData, "q", -1, 0);
            AddIntData(receiveData, "r", -1, 1);

            AddIntData(receiveData, "k0", -1, settings.strings.k0);
            AddIntData(receiveData, "k1", -1, settings.strings.k1);
            AddIntData(receiveData, "k2", -1, settings.strings.k2);

            // The first post carries at most 40 strings with q 0.
            for (int i = 0; i < Math.Min(40 , settings.strings.vs.Count); i++)
            {
                AddIntData(receiveData, "p", i, settings.strings.vs[i].p);
                AddIntData(receiveData, "g", i, settings.strings.vs[i].g);
                AddIntData(receiveData, "s", i, settings.strings.vs[i].s + 1);
                AddIntData(receiveData, "c", i, settings.strings.vs[i].c);
                AddIntData(receiveData, "d", i, settings.strings.vs[i].d);
                AddIntData(receiveData, "o", i, settings.strings.vs[i].o);
                AddIntData(receiveData, "t", i, settings.strings.vs[i].t);
                AddIntData(receiveData, "n", i, settings.strings.vs[i].n);
                AddIntData(receiveData, "z", i, settings.strings.vs[i].z);
                AddIntData(receiveData, "b", i, settings.strings.vs[i].b);
                AddIntData(receiveData, "B", i, settings.strings.vs[i].bl);
                AddIntData(receiveData, "G", i, settings.strings.vs[i].ga);
                AddIntData(receiveData, "u", i, settings.strings.vs[i].u);
                // The name is stored as a string directly, because AddIntData takes only integers.
                receiveData["y" + i.ToString()] = settings.strings.vs[i].y;
                AddIntData(receiveData, "w", i, settings.strings.vs[i].sr);
                AddIntData(receiveData, "x", i, settings.strings.vs[i].si);
            }
            AnsiConsole.MarkupLine("[blue]   Sending pixel outputs.[/]");
            if (!SendData(ip, "StringPorts.htm", receiveData, trace, fpp)) {
                return 2;
            }

            // With 40 or more strings a second post is sent with q 1 and the strings from index 40
            // on. receiveData still holds the first batch's entries too, and with exactly 40
            // strings this post carries only the header fields.
            if (settings.strings.vs.Count >= 40)
            {
                AddIntData(receiveData, "S", -1, settings.strings.vs.Count);
                AddIntData(receiveData, "a", -1, settings.strings.a);
                AddIntData(receiveData, "m", -1, settings.strings.m);
                AddIntData(receiveData, "q", -1, 1);
                AddIntData(receiveData, "r", -1, 1);

                AddIntData(receiveData, "k0", -1, settings.strings.k0);
                AddIntData(receiveData, "k1", -1, settings.strings.k1);
                AddIntData(receiveData, "k2", -1, settings.strings.k2);

                for (int i = 40; i < settings.strings.vs.Count; i++)
                {
                    AddIntData(receiveData, "p", i, settings.strings.vs[i].p);
                    AddIntData(receiveData, "g", i, settings.strings.vs[i].g);
                    AddIntData(receiveData, "s", i, settings.strings.vs[i].s + 1);
                    AddIntData(receiveData, "c", i, settings.strings.vs[i].c);
                    AddIntData(receiveData, "d", i, settings.strings.vs[i].d);
                    AddIntData(receiveData, "o", i, settings.strings.vs[i].o);
                    AddIntData(receiveData, "t", i, settings.strings.vs[i].t);
                    AddIntData(receiveData, "n", i, settings.strings.vs[i].n);
                    AddIntData(receiveData, "z", i, settings.strings.vs[i].z);
                    AddIntData(receiveData, "b", i, settings.strings.vs[i].b);
                    AddIntData(receiveData, "B", i, settings.strings.vs[i].bl);
                    AddIntData(receiveData, "G", i, settings.strings.vs[i].ga);
                    AddIntData(receiveData, "u", i, settings.strings.vs[i].u);
                    receiveData["y" + i.ToString()] = settings.strings.vs[i].y;
                    AddIntData(receiveData, "w", i, settings.strings.vs[i].sr);
                    AddIntData(receiveData, "x", i, settings.strings.vs[i].si);
                }
                if (!SendData(ip, "StringPorts.htm", receiveData, trace, fpp)) {
                    return 2;
                }
            }

            receiveData.Clear();
            // With no serial outputs configured, four outputs (indexes 0 to 3) are posted with m 1
            // and i set from the port count minus 16 down to minus 13. For example, a port count
            // of 48 gives i values 32, 33, 34 and 35.
            if (settings.serialoutputs.so.Count == 0)
            {
                receiveData["a"] = "0";
                receiveData["btnSave"] = "Save";
                AddIntData(receiveData, "m", 0, 1);
                AddIntData(receiveData, "i", 0, settings.strings.GetPortCount() - 16);
                AddIntData(receiveData, "m", 1, 1);
                AddIntData(receiveData, "i", 1, settings.strings.GetPortCount() - 15);
                AddIntData(receiveData, "m", 2, 1);
                AddIntData(receiveData, "i", 2, settings.strings.GetPortCount() - 14);
                AddIntData(receiveData, "m", 3, 1);
                AddIntData(receiveData, "i", 3, settings.strings.GetPortCount() - 13);
                AnsiConsole.MarkupLine("[blue]   Sending serial outputs mapped to pixel ports " + (settings.strings.GetPortCount() - 15).ToString() 
                    + "-" + (settings.strings.GetPortCount() - 14).ToString() + ".[/]");
                if (!SendData(ip, "SerialOutputs.htm", receiveData, trace, fpp)) {
                    return 2;
                }
            }
            else
            {
                receiveData["a"] = "0";
                receiveData["btnSave"] = "Save";
                for (int i = 0; i < settings.serialoutputs.so.Count; i++)
                {
                    AddIntData(receiveData, "t", i, settings.serialoutputs.so[i].t);
                    AddIntData(receiveData, "b", i, settings.serialoutputs.so[i].b);
                    // S is the channel offset at which the output's universe starts among the
                    // inputs, computed with an offset of 0; a universe not among the inputs gives
                    // 0.
                    AddIntData(receiveData, "S", i, settings.universes.Absolute(settings.serialoutputs.so[i].u));
                    AddIntData(receiveData, "u", i, settings.serialoutputs.so[i].u);
                    AddIntData(receiveData, "s", i, settings.serialoutputs.so[i].s);
                }
                AnsiConsole.MarkupLine("[blue]   Sending serial outputs.[/]");
                if (!SendData(ip, "SerialOutputs.htm", receiveData, trace, fpp)) {
                    return 2;
                }
            }
            receiveData.Clear();
            return 0;
        }

        /// <summary>
        /// Reads the controller's configuration page, keeps every current value the caller leaves
        /// empty, and posts the result back. Returns 0 on success and 2 on failure. If any expected
        /// field is missing from the page, indexing [0] on an empty match collection throws, and
        /// the outer catch reports the failure.
        /// </summary>
        public static int Network(string ip, string newIP, string newMask, string newGW, string newDNS, bool trace, string fpp)
        {
            int error = 0;

            try
            {
                string getPage;

                if (fpp == "")
                    getPage = "http://" + ip + "/config.htm";
                else
                    getPage = "http://" + fpp + "/proxy/" + ip + "/config.htm";

                // An empty result is treated as a failed fetch, and nothing is posted.
                string pageData = FalconController.GetWebPage(trace, getPage);

                if (pageData == "")
                {
                    AnsiConsole.MarkupLine("[red]    Unable to get controller settings for " + ip + ".[/]");
                    error = 2;
                }
                else { 
                    string currentMode = Regex.Matches(pageData, @"<input type=""hidden"" id=""i"" value = ""([^""]*)""")[0].Groups[1].Value;

                    string currentGW = Regex.Matches(pageData, @"<input type=""hidden"" id=""g"" value = ""([^""]*)""")[0].Groups[1].Value;
                    string currentMask = Regex.Matches(pageData, @"<input type=""hidden"" id=""s"" value = ""([^""]*)""")[0].Groups[1].Value;
                    string currentDNS1 = Regex.Matches(pageData, @"<input type=""hidden"" id=""d1"" value = ""([^""]*)""")[0].Groups[1].Value;
                    string currentDNS2 = Regex.Matches(pageData, @"<input type=""hidden"" id=""d2"" value = ""([^""]*)""")[0].Groups[1].Value;
                    string currentMAC = Regex.Matches(pageData, @"<input type=""text"" name=""mac"" value=""([^""]*)""")[0].Groups[1].Value;
                    string currentHost = Regex.Matches(pageData, @"<input type=""text"" name=""host"" value=""([^""]*)""")[0].Groups[1].Value;

                    // Empty arguments fall back to the values currently on the page; newIP has no
                    // fallback and is posted exactly as given.
                    if (newMask == "")
                        newMask = currentMask;
                    if (newGW == "")
                        newGW = currentGW;
                    if (newDNS == "")
                        newDNS = currentDNS1;


                    // MAC address, host name and the second DNS server are copied unchanged from
                    // the page, so the post carries a complete set of fields.
                    Dictionary<string, string> d = new Dictionary<string, string>();
                    d.Add("mac", currentMAC);
                    d.Add("host", currentHost);
                    d.Add("ip", newIP);
                    d.Add("gw", newGW);
                    d.Add("sub", newMask);
                    d.Add("dns1", newDNS);
                    d.Add("dns2", currentDNS2);
                    try
                    {
                        if (!SendData(ip, "config.htm", d, trace, fpp)) {
                            error = 2;
                        }
                    } catch (AggregateException)
                    {
                        // This is expected because the controller will reboot
                    }
                }
            }
            catch(Exception e)
            {
                AnsiConsole.MarkupLine("[red]    Failed to set network. " + e.Message + "[/]");
                error = 2;
            }

            return error;
        }
    }
}
