namespace Mellania.Local.Devx.Models;

/// <summary>
/// One check's outcome, keyed by DiagnosticCode for clients to filter on.
/// </summary>
public class DiagnosticResult
{
    /// <summary>
    ///     Alphanumeric and dashes. Must be unique. Clients can ignore by this code.
    /// </summary>
    public string DiagnosticCode { get; set; }

    public DiagnosticResultCode ResultCode { get; set; }

    public string Message { get; set; }

    public string MoreInfoLink { get; set; }
}
