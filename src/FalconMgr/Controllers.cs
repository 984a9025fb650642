/*
 * Models the controller list kept in a JSON file. Each Controller records an address, a
 * generation, a port count and an optional relay address, and Controllers adds a file-wide relay.
 * Controller.GetFPP picks which relay applies to one device.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FalconMgr
{
    public class Controller
    {
        public string ip { get; set; } = string.Empty;
        public int generation { get; set; } = 0;
        public int ports { get; set; } = 0;
        public string fpp { get; set; } = string.Empty;

        public Controller(string ip, int generation, int ports, string fpp)
        {
            this.ip = ip;
            this.generation = generation;
            this.ports = ports;
            this.fpp = fpp;
        }
        /// <summary>
        /// The command-line value wins, then this controller's own relay, then the file-wide one;
        /// only the empty string counts as unset. With fpp empty, GetFPP("", "B") returns B; with
        /// fpp set to A, it returns A.
        /// </summary>
        public string GetFPP(string commandLineFPP, string controllersFPP)
        {
            if (commandLineFPP != "")
            {
                return commandLineFPP;
            }
            else if (fpp != "")
            {
                return fpp;
            }
            else
            {
                return controllersFPP;
            }
        }
    }

    public class Controllers
    {
        public List<Controller> controllers { get; set; } = new List<Controller>();

        /// <summary>
        /// The file-wide relay, used for each controller that has none of its own.
        /// </summary>
        public string fpp { get; set; } = "";

        /// <summary>
        /// Parameterless constructor marked for System.Text.Json, which then fills controllers and
        /// fpp through their setters.
        /// </summary>
        [JsonConstructor]
        public Controllers()
        {
            // for json deserialize
        }

        /// <summary>
        /// The file-wide fpp stays empty here. Each entry takes whatever the device's own GetFPP
        /// returns for empty arguments.
        /// </summary>
        public Controllers(List<FalconController> cts)
        {
            foreach (FalconController fpc in cts)
            {
                this.controllers.Add(new Controller(fpc._IP, fpc.Generation(), fpc.Ports(), fpc.GetFPP("", "")));
            }
        }

        public void Add(string ip, int generation, int ports, string newFpp)
        {
            controllers.Add(new Controller(ip, generation, ports, newFpp));
        }
    }

}
