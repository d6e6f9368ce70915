/*
 * Holds the workstation snapshot written by Get-LocaldevContext: the code and Mobo paths,
 * administrator rights, VPN status and Redis reachability.
 */
namespace Mellania.Localdev
{
    public class PSLocaldevContext
    {
        public string MoboPath { get; set; }
        public string CodePath { get; set; }
        public bool IsWindowsAdministrator { get; set; }
        public bool IsVpnConnected { get; set; }
        public bool RedisConnectionSuccessful { get; set; }
    }
}
