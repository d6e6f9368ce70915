/*
 * Holds one host's IP with the services or web apps found on it; null members are left out of the
 * JSON.
 */
using Newtonsoft.Json;

namespace Mellania.Local.Devx.Models.OdeModels;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Ode
{
    public string IpAddress { get; set; }
    public IEnumerable<Service> Services { get; set; }
    public IEnumerable<WebApp> WebApps { get; set; }
}
