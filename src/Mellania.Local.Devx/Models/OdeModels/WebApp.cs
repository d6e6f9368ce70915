/*
 * A web app entry from job output; OdeName and DeploymentId are derived from PhysicalPath, which
 * is set from input but not written out, and the properties are written in their Order sequence.
 */
using Newtonsoft.Json;

namespace Mellania.Local.Devx.Models.OdeModels;

[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public class WebApp
{
    [JsonProperty(Order = 0)]
    public string AppName { get; set; }

    [JsonProperty(Order = 1)]
    public string OdeName => PhysicalPath?.Split("\\").SingleOrDefault(s => s.Contains("OnDemand")) ??
                             PhysicalPath?.Split("\\")[3];

    [JsonProperty(Order = 2)]
    public DateTime? DeploymentDate { get; set; }

    /// <summary>
    /// For E:\Sites\Portal\Web\2001 no segment contains OnDemand, so OdeName is the fourth segment,
    /// Web, and DeploymentId is 2001.
    /// </summary>
    [JsonProperty(Order = 3)]
    public string DeploymentId => PhysicalPath?.Split("\\").LastOrDefault();
    
    [JsonProperty(Order = 4)]
    public string AppPool { get; set; }

    [JsonProperty(Order = 5)]
    public string AppPoolStatus { get; set; }

    public string PhysicalPath { private get; set; }
}
