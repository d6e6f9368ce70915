/*
 * A service entry from job output; OdeName and DeploymentId are derived from DirectoryName, which
 * is set from input but not written out because its getter is private.
 */
using Newtonsoft.Json;

namespace Mellania.Local.Devx.Models.OdeModels;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class Service
{
    [JsonProperty(Order = 0)]
    public string ServiceName { get; set; }

    /// <summary>
    /// For D:\Apps\Shop-OnDemand\Svc\42 the segment containing OnDemand gives Shop-OnDemand;
    /// without such a segment, the fourth segment is used.
    /// </summary>
    [JsonProperty(Order = 1)]
    public string OdeName => DirectoryName?.Split("\\").SingleOrDefault(s => s.Contains("OnDemand")) ??
                             DirectoryName?.Split("\\")[3];

    [JsonProperty(Order = 2)]
    public string DeploymentId => DirectoryName?.Split("\\").LastOrDefault();

    [JsonProperty(Order = 3)]
    public DateTime DeployedDate { get; set; }

    public string DirectoryName { private get; set; }
}
