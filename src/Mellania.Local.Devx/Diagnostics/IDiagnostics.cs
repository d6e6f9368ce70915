/*
 * Contract for a set of diagnostic checks that return their results asynchronously.
 */
using Mellania.Local.Devx.Models;

namespace Mellania.Local.Devx.Diagnostics
{
    public interface IDiagnostics
    {
        Task<IEnumerable<DiagnosticResult>> RunAsync(CancellationToken cancellationToken = default);
    }
}
