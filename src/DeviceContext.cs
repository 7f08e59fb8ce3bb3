/*
 * Holds a nullable connection ID and a serial number that starts as "Unassigned".
 */
namespace Panther.Server;
    public class DeviceContext
    {

        public string? ConnectionID { get; set; }
        public string SerialNumber { get; set; } = "Unassigned";
    }
