/*
 * Holds connection settings, defaulting to fixed endpoints, an empty token, the host machine name
 * and a new identifier.
 */
using System;

namespace TallyConnector
{
    public class Settings
    {
        public string BackendUrl { get; set; } = "https://dorvotec.example/api/v1/connector";
        public string TallyUrl { get; set; } = "http://localhost:9000";
        public string DeviceToken { get; set; } = "";
        public string DeviceName { get; set; } = Environment.MachineName;
        /// <summary>
        /// Each new instance gets a different random GUID unless this property is assigned.
        /// </summary>
        public string MachineGuid { get; set; } = Guid.NewGuid().ToString();
    }
}
