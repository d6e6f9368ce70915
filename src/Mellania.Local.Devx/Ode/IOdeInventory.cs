/*
 * Looks up deployed services and web apps for each named ODE, asynchronously.
 */
namespace Mellania.Local.Devx.Ode;

public interface IOdeInventory
{
    Task<IEnumerable<Models.OdeModels.Ode>> GetMellaniaServicesAsync(IEnumerable<string> odes);
    Task<IEnumerable<Models.OdeModels.Ode>> GetMellaniaWebAppsAsync(IEnumerable<string> odes);
}
