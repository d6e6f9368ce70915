/*
 * Tower job status text plus a success flag, which the polling policies inspect.
 */
namespace Mellania.Local.Devx.Models;

public class TowerJobStatus
{
    public string Status { get; set; }
    public bool Success { get; set; }

    public TowerJobStatus(string status, bool success)
    {
        Status = status;
        Success = success;
    }
}
