/*
 * Names AWS session diagnostics that are also disposable, so callers dispose them after running.
 */
namespace Mellania.Local.Devx.Diagnostics
{
    public interface IAwsAuthDiagnostics : IDiagnostics, IDisposable
    {
    }
}
