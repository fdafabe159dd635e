/*
 * Base for clients that look up services on demand from the provider given at construction. Both
 * lookups are virtual, so derived clients can change how services are found.
 */
using VelraTro.Model;

using Microsoft.Extensions.DependencyInjection;

namespace VelraTro.Http.Client;

/// <inheritdoc/>
public abstract class BaseClient : IClient, IScoped, IDependency
{
    private readonly IServiceProvider _serviceProvider;

    protected BaseClient(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    /// <inheritdoc/>
    public virtual T GetRequiredService<T>() where T : notnull => _serviceProvider.GetRequiredService<T>();

    /// <inheritdoc/>
    public virtual T? GetService<T>() where T : notnull => _serviceProvider.GetService<T>();
}
