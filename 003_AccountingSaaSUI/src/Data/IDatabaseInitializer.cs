/*
 * Contract for running database setup, either blocking or as a cancellable async call.
 */
namespace AccountingSaaS.UI.Data;

public interface IDatabaseInitializer
{
    void Initialize();
    Task InitializeAsync(CancellationToken cancellationToken = default);
}
