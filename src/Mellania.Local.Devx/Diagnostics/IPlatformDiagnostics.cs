/*
 * Groups platform diagnostics under IDiagnostics so callers can run them the same way.
 */
namespace Mellania.Local.Devx.Diagnostics
{
    public interface IPlatformDiagnostics : IDiagnostics
    {
    }
}
