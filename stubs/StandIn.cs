// Stand-in for Falcon controllers, not a real device. It plays the controllers that devices.txt
// lists, on port 80 of their loopback addresses, the FPP proxy, and their answers to FPP and ZCPP
// discovery, in the shapes FalconMgr reads; it is meant to run only inside the network namespace
// that run.sh makes. Every request it gets is printed: method, address and path, body.
// Usage: FalconStandIn.exe <devices file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

/// <summary>
/// Builds one Device per five-field line of the devices file, keyed by its IP, and takes a "proxy"
/// line as the address whose /proxy/&lt;ip&gt;/&lt;path&gt; requests are rerouted to that device's
/// IP and path; lines whose first field starts with "#" are skipped. Main then starts an HTTP
/// listener on port 80 and two background discovery threads, and serves each request on the thread
/// pool under a lock on the device table. An unknown IP or type 0 gives 404. GET of status.xml or
/// settings.xml returns the stored XML, config.htm takes posted form fields into the network
/// values, and a POST to /api goes to Api, which reads and overwrites the configuration and lists.
/// A POST to one of the listed pages or upload handlers gets an empty 200. The discovery threads
/// answer with one packet per device whose discovery field contains "fpp" or "zcpp".
/// </summary>
class Device
{
    public string ip = "", model = "", name = "", discovery = "";
    public int type;
    // Generation 3: settings.xml and the network values config.htm shows, by the ids it shows them under.
    public string settingsXml = StandIn.SettingsXml;
    public Dictionary<string, string> net = new Dictionary<string, string>();
    // Generations 4 and 5: the configuration (ST) and the lists IN, SC, SP and IP.
    public JsonObject config = JsonNode.Parse(StandIn.ConfigJson)!.AsObject();
    public Dictionary<string, JsonArray> lists = new Dictionary<string, JsonArray>
    {
        ["IN"] = new JsonArray(JsonNode.Parse("{\"p\":\"e\",\"u\":1,\"c\":510,\"uc\":4}")),
        ["SC"] = new JsonArray(),
        ["SP"] = new JsonArray(JsonNode.Parse("{\"p\":0,\"s\":0,\"r\":0,\"v\":0,\"u\":1,\"sc\":0,\"n\":100,\"z\":0,\"ns\":0,\"ne\":0,\"g\":10,\"o\":0,\"b\":100,\"gp\":1,\"nm\":\"Tree\",\"bl\":0,\"l\":14}")),
        ["IP"] = new JsonArray(),
    };
}

static class StandIn
{
    public const string Firmware = "2.01";

    public const string SettingsXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<settings version='1'>" +
        "<universes z='2' a='1' B='5' p='5'><un u='1' s='0' l='510' t='0' /><un u='2' s='510' l='510' t='0' /></universes>" +
        "<strings c='2' p='5' m='0' a='1'>" +
        "<vs y='Tree' p='0' u='1' us='0' s='0' c='100' g='1' t='0' d='0' o='0' n='0' z='0' b='0' bl='0' ga='0' sr='0' si='0' e='1' />" +
        "<vs y='Star' p='1' u='1' us='300' s='300' c='50' g='1' t='0' d='0' o='2' n='0' z='0' b='0' bl='0' ga='0' sr='0' si='0' e='1' />" +
        "</strings><serialoutputs><so t='0' b='4' sb='1' u='2' us='0' s='0' m='1' g='0' i='12' e='1' /></serialoutputs></settings>";

    public const string ConfigJson = "{\"NT\":\"pool.ntp.org\",\"DST\":\"N\",\"IN\":\"Y\",\"N\":\"\",\"BR\":48,\"V\":\"" + Firmware + "\"," +
        "\"TZ\":0,\"FW\":25,\"U\":0,\"O\":0,\"TS\":0,\"CS\":1,\"CE\":4,\"TL\":0,\"ML\":0,\"WI\":\"\",\"WK\":\"\",\"WG\":\"\",\"WD\":\"\"," +
        "\"WSD\":\"D\",\"HS\":\"N\",\"WE\":\"N\",\"WS\":\"\",\"WP\":\"secret\",\"CP\":\"\",\"TG\":\"255.255.255.255\",\"DP\":10000,\"sm\":0," +
        "\"ssc\":0,\"FT\":25,\"XT\":\"N\",\"E10\":\"N\",\"T1\":0,\"T2\":0,\"V1\":0,\"V2\":0,\"PT\":0,\"UC\":0,\"A\":1,\"su\":1,\"sr\":250000," +
        "\"FN\":1500,\"C\":\"00-00-00-00-00-01\",\"P\":16,\"S\":1,\"DM\":0,\"B\":0,\"UG\":{\"s\":0,\"v\":\"0\",\"d\":\"\"},\"SD\":\"S\"," +
        "\"I\":\"\",\"K\":\"255.0.0.0\",\"G\":\"127.0.0.1\",\"D\":\"127.0.0.1\",\"DL\":3,\"SY\":\"N\",\"PR\":\"N\",\"Z\":65535,\"BT\":5," +
        "\"LV\":1,\"DTP\":10,\"SU\":\"N\",\"FS\":40,\"BS\":75,\"FH\":60,\"ps\":0,\"WT\":0,\"NW\":0,\"DT\":\"\",\"TM\":\"\",\"CC\":255," +
        "\"BS1\":100,\"BS2\":100,\"BS3\":100}";

    static readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
    static string proxy = "";
    // Form fields posted to config.htm, and the ids config.htm shows them under.
    static readonly Dictionary<string, string> netFields = new Dictionary<string, string>
    {
        ["ip"] = "i", ["gw"] = "g", ["sub"] = "s", ["dns1"] = "d1", ["dns2"] = "d2", ["mac"] = "mac", ["host"] = "host"
    };

    static void Main(string[] args)
    {
        foreach (string line in File.ReadAllLines(args[0]))
        {
            string[] f = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 2 && f[0] == "proxy")
            {
                proxy = f[1];
            }
            else if (f.Length == 5 && !f[0].StartsWith("#"))
            {
                Device d = new Device { ip = f[0], type = int.Parse(f[1]), model = f[2], name = f[3], discovery = f[4] };
                d.net = new Dictionary<string, string>
                {
                    ["i"] = d.ip, ["g"] = "127.0.0.1", ["s"] = "255.0.0.0", ["d1"] = "127.0.0.1", ["d2"] = "", ["mac"] = "00-00-00-00-00-01", ["host"] = d.name
                };
                d.config["N"] = d.name;
                d.config["I"] = d.ip;
                devices[d.ip] = d;
            }
        }

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://*:80/");
        listener.Start();
        new Thread(FppDiscovery) { IsBackground = true }.Start();
        new Thread(ZcppDiscovery) { IsBackground = true }.Start();
        Console.WriteLine("ready");
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        MemoryStream ms = new MemoryStream();
        req.InputStream.CopyTo(ms);
        string body = Encoding.GetEncoding(28591).GetString(ms.ToArray());
        string ip = req.LocalEndPoint.Address.ToString();
        string path = req.Url.AbsolutePath;
        bool file = (req.ContentType ?? "").StartsWith("multipart/form-data");
        Console.WriteLine(req.HttpMethod + " http://" + ip + path + " " + (file ? ReceivedFile(req.ContentType!, body) : body));

        Match viaProxy = Regex.Match(path, "^/proxy/([^/]+)(/.*)$");
        if (ip == proxy && viaProxy.Success)
        {
            ip = viaProxy.Groups[1].Value;
            path = viaProxy.Groups[2].Value;
        }

        int status = 200;
        string reply = "";
        try
        {
            lock (devices)
            {
                if (!devices.TryGetValue(ip, out Device? d) || d.type == 0)
                {
                    status = 404;
                }
                else if (req.HttpMethod == "GET" && path == "/status.xml")
                {
                    reply = "<status><type>" + d.type + "</type><firmware>" + Firmware + "</firmware><name>" + d.name + "</name><mode>0</mode></status>";
                }
                else if (req.HttpMethod == "GET" && path == "/settings.xml")
                {
                    reply = d.settingsXml;
                }
                else if (path == "/config.htm")
                {
                    foreach (string pair in req.HttpMethod == "POST" ? body.Split('&') : new string[0])
                    {
                        string[] kv = pair.Split('=');
                        d.net[netFields[kv[0]]] = Uri.UnescapeDataString(kv[1].Replace('+', ' '));
                    }
                    reply = "<html><body><form method=\"post\" action=\"config.htm\">\n" +
                        string.Concat(new[] { "i", "g", "s", "d1", "d2" }.Select(id => "<input type=\"hidden\" id=\"" + id + "\" value = \"" + d.net[id] + "\">\n")) +
                        "<input type=\"text\" name=\"mac\" value=\"" + d.net["mac"] + "\">\n" +
                        "<input type=\"text\" name=\"host\" value=\"" + d.net["host"] + "\">\n</form></body></html>";
                }
                else if (req.HttpMethod == "POST" && path == "/api")
                {
                    reply = Api(d, body);
                }
                else if (req.HttpMethod != "POST" || !new[] { "/index.htm", "/E131.htm", "/StringPorts.htm", "/SerialOutputs.htm", "/upload.cgi", "/sendfw.cgi", "/sendsrfw.cgi" }.Contains(path))
                {
                    status = 404;
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("    failed: " + e.Message);
            status = 500;
        }

        byte[] bytes = Encoding.UTF8.GetBytes(reply);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    /// <summary>
    /// The name and byte count of the multipart field "file".
    /// </summary>
    static string ReceivedFile(string contentType, string body)
    {
        string boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
        foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None))
        {
            Match m = Regex.Match(part, "name=\"?file\"?;\\s*filename=\"?([^\";\r\n]*)");
            if (m.Success)
            {
                int start = part.IndexOf("\r\n\r\n") + 4;
                return "file " + m.Groups[1].Value + " " + (part.Length - start - 2) + " bytes";
            }
        }
        return "no file";
    }

    /// <summary>
    /// A query (T "Q") of ST gives the configuration, of a list {"A": [item B]}, one item a batch,
    /// with F 1 on the last. A set (T "S") of a list stores P.A from index I on, afresh at index 0;
    /// any other set stores P's fields in the configuration.
    /// </summary>
    static string Api(Device d, string body)
    {
        JsonObject q = JsonNode.Parse(body)!.AsObject();
        string T = (string)q["T"]!, M = (string)q["M"]!;
        int I = (int)q["I"]!, B = (int)q["B"]!, F = 1;
        JsonNode p = new JsonObject();
        if (T == "Q")
        {
            p = M == "ST" ? d.config.DeepClone() : new JsonObject { ["A"] = new JsonArray(d.lists[M].Skip(B).Take(1).Select(i => i?.DeepClone()).ToArray()) };
            F = M == "ST" || B + 1 >= d.lists[M].Count ? 1 : 0;
        }
        else if (d.lists.ContainsKey(M))
        {
            if (I == 0)
            {
                d.lists[M] = new JsonArray();
            }
            JsonArray list = d.lists[M];
            foreach (JsonNode? item in q["P"]!["A"]!.AsArray())
            {
                while (list.Count <= I)
                {
                    list.Add((JsonNode?)null);
                }
                list[I++] = item?.DeepClone();
            }
        }
        else
        {
            foreach (KeyValuePair<string, JsonNode?> field in q["P"]!.AsObject())
            {
                d.config[field.Key] = field.Value?.DeepClone();
            }
        }
        return new JsonObject
        {
            ["T"] = T, ["M"] = M, ["B"] = q["B"]?.DeepClone(), ["E"] = q["E"]?.DeepClone(), ["I"] = q["I"]?.DeepClone(),
            ["RB"] = 0, ["R"] = 200, ["F"] = F, ["P"] = p
        }.ToJsonString();
    }

    static void Put(byte[] buffer, int pos, string text)
    {
        Encoding.ASCII.GetBytes(text).CopyTo(buffer, pos);
    }

    /// <summary>
    /// Answers each ping on rx that isPing accepts with reply(d) for every device that answers
    /// this discovery.
    /// </summary>
    static void Answer(UdpClient rx, string discovery, Func<byte[], bool> isPing, Func<Device, byte[]> reply)
    {
        UdpClient tx = new UdpClient();
        while (true)
        {
            IPEndPoint? from = null;
            byte[] ping = rx.Receive(ref from);
            if (!isPing(ping))
            {
                continue;
            }
            Console.WriteLine(discovery + " discovery from " + from);
            foreach (Device d in devices.Values.Where(x => x.discovery.Contains(discovery)))
            {
                byte[] bytes = reply(d);
                tx.Send(bytes, bytes.Length, from);
            }
        }
    }

    /// <summary>
    /// An FPP discovery ping ("FPPD", version 4, type 200 to 255.255.255.255:32320) is answered
    /// with the IP at bytes 15-18, host name at 19, version at 84, model at 125.
    /// </summary>
    static void FppDiscovery()
    {
        Answer(new UdpClient(new IPEndPoint(IPAddress.Broadcast, 32320)), "fpp",
            ping => ping.Length > 5 && Encoding.ASCII.GetString(ping, 0, 4) == "FPPD" && ping[4] == 4 && ping[5] == 200,
            d =>
            {
                byte[] reply = new byte[207];
                Put(reply, 0, "FPPD");
                reply[4] = 4;
                IPAddress.Parse(d.ip).GetAddressBytes().CopyTo(reply, 15);
                Put(reply, 19, d.name);
                Put(reply, 84, Firmware);
                Put(reply, 125, d.model);
                return reply;
            });
    }

    /// <summary>
    /// A ZCPP discovery ("ZCPP", type 0, to port 30005) is answered with type 1 at byte 4,
    /// controller type 0x46 and the product type code at 10-11, firmware at 12, IP at 32-35, name
    /// at 40.
    /// </summary>
    static void ZcppDiscovery()
    {
        Answer(new UdpClient(30005), "zcpp",
            ping => ping.Length > 4 && Encoding.ASCII.GetString(ping, 0, 4) == "ZCPP" && ping[4] == 0,
            d =>
            {
                byte[] reply = new byte[72];
                Put(reply, 0, "ZCPP");
                reply[4] = 1;
                reply[10] = 0x46;
                reply[11] = (byte)d.type;
                Put(reply, 12, Firmware);
                IPAddress.Parse(d.ip).GetAddressBytes().CopyTo(reply, 32);
                Put(reply, 40, d.name);
                return reply;
            });
    }
}
