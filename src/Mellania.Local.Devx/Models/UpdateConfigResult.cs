/*
 * Carries an update's error and proxy flags, workspace, path list and a list of
 * ConsulTerraformResult entries.
 */
using Mellania.Local.Devx.Config;

namespace Mellania.Local.Devx.Models;

public class UpdateConfigResult
{
    public bool Errors { get; set; }
    public bool Proxy { get; set; }
    public string Workspace { get; set; }
    public List<string> Paths { get; set; }
    public List<ConsulTerraformResult> Report { get; set; }
}
