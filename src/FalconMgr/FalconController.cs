using Spectre.Console;
using System;
using System.Net.Http;
using System.Xml;

namespace FalconMgr
{
    /// <summary>
    /// One live controller: what discovery knew of it, filled in by Augment from the controller's
    /// own status page, and the FPP proxy to reach it through ("" = direct).
    ///
    /// status.xml, as Augment reads it:
    ///     &lt;status&gt;&lt;type&gt;4&lt;/type&gt;&lt;firmware&gt;2.01&lt;/firmware&gt;&lt;name&gt;Garage&lt;/name&gt;&lt;mode&gt;0&lt;/mode&gt;&lt;/status&gt;
    /// type is the product type code below, mode the input mode on the scale of FalconV3.Input.t
    /// (0 E1.31, 1 Art-Net, 2 ZCPP, 3 DDP).
    ///
    /// Product type codes: 1 F4V2, 2 F16V2, 3 F4V3, 4 F16V3, 5 F48, 6 F16V4, 7 F48V4, 8 F16V5,
    /// 9 F32V5, 10 F48V5; any other code is Unknown. A ZCPP discovery reply gives the controller
    /// type as 0x46 ('F') in the high byte and the product type code in the low byte.
    /// </summary>
    public class FalconController
    {
        static readonly string[] typeNames = { "Unknown", "F4V2", "F16V2", "F4V3", "F16V3", "F48", "F16V4", "F48V4", "F16V5", "F32V5", "F48V5" };

        public string _IP = "";
        string name = "";
        string firmware = "";
        string model = "";
        string fpp = "";
        int mode = 0;

        public FalconController(string ip, string name, string firmware, string model, string fpp)
        {
            _IP = ip;
            this.name = name;
            this.firmware = firmware;
            this.model = model;
            this.fpp = fpp;
        }

        /// <summary>
        /// The body of the page, or "" when it can't be had.
        /// </summary>
        public static string GetWebPage(bool trace, string url)
        {
            if (trace)
            {
                Console.WriteLine(url);
            }
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    HttpResponseMessage response = client.GetAsync(url).Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        return "";
                    }
                    return response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Asks the controller for its model, firmware, name and input mode. False, after saying
        /// why, when it can't be reached or its reply can't be read.
        /// </summary>
        public bool Augment(bool trace)
        {
            string page = GetWebPage(trace, fpp == "" ? "http://" + _IP + "/status.xml" : "http://" + fpp + "/proxy/" + _IP + "/status.xml");
            if (page == "")
            {
                AnsiConsole.MarkupLine("[yellow]    No status from controller " + _IP + ".[/]");
                return false;
            }

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(page);
                XmlElement status = doc["status"]!;
                model = TypeName(int.Parse(status["type"]!.InnerText));
                firmware = status["firmware"]!.InnerText;
                name = status["name"]!.InnerText;
                mode = int.Parse(status["mode"]!.InnerText);
            }
            catch (Exception e)
            {
                AnsiConsole.MarkupLine("[yellow]    Unreadable status from controller " + _IP + ". " + e.Message.EscapeMarkup() + "[/]");
                return false;
            }
            return true;
        }

        public int Generation()
        {
            switch (model)
            {
                case "F4V2": case "F16V2": return 2;
                case "F4V3": case "F16V3": case "F48": return 3;
                case "F16V4": case "F48V4": return 4;
                case "F16V5": case "F32V5": case "F48V5": return 5;
            }
            return 0;
        }

        public int Ports()
        {
            switch (model)
            {
                case "F4V2": case "F4V3": return 4;
                case "F16V2": case "F16V3": case "F16V4": case "F16V5": return 16;
                case "F32V5": return 32;
                case "F48": case "F48V4": case "F48V5": return 48;
            }
            return 0;
        }

        public int GetMode()
        {
            return mode;
        }

        public string GetFPP(string commandLineFPP, string controllersFPP)
        {
            return new Controller(_IP, 0, 0, fpp).GetFPP(commandLineFPP, controllersFPP);
        }

        public bool IsFalcon()
        {
            return Array.IndexOf(typeNames, model) > 0;
        }

        public static string TypeName(int type)
        {
            return type > 0 && type < typeNames.Length ? typeNames[type] : "Unknown";
        }

        public static int DecodeCT(UInt16 ct)
        {
            return (ct >> 8) == 0x46 ? ct & 0xFF : 0;
        }

        public override string ToString()
        {
            return _IP + " : " + name + " : " + model + " : " + firmware;
        }
    }
}
