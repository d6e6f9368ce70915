/*
 * Outcome levels a diagnostic result can carry, running from success through warning to failure.
 */
namespace Mellania.Local.Devx.Models
{
    public enum DiagnosticResultCode
    {
        Success,
        Warning,
        Fail
    }
}
