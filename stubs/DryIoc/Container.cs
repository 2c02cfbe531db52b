// Stand-in for the DryIoc container: the register and resolve calls the launcher makes, handed on
// to Microsoft.Extensions.DependencyInjection. Registrations are made before the first resolve.
// As in DryIoc, the container keeps no transient: disposing it disposes the singletons only.
using Microsoft.Extensions.DependencyInjection;

namespace DryIoc;

public enum IfUnresolved { Throw, ReturnDefault }

public interface IReuse
{
    ServiceLifetime Lifetime { get; }
}

public static class Reuse
{
    public static readonly IReuse Singleton = new ReuseKind(ServiceLifetime.Singleton);
    public static readonly IReuse Transient = new ReuseKind(ServiceLifetime.Transient);

    private sealed record ReuseKind(ServiceLifetime Lifetime) : IReuse;
}

public interface IContainer : IDisposable
{
    T Resolve<T>(IfUnresolved ifUnresolved = IfUnresolved.Throw);
}

public class Container : IContainer
{
    private readonly IServiceCollection _services = new ServiceCollection();
    private readonly Dictionary<Type, Type> _transients = new();
    private ServiceProvider? _provider;

    public Container()
    {
        _services.AddSingleton<IContainer>(this);
    }

    /// <summary>Registers the implementation for the service; transient unless a reuse is given.</summary>
    public void Register<TService, TImplementation>(IReuse? reuse = null) where TImplementation : class, TService where TService : class
    {
        if ((reuse ?? Reuse.Transient).Lifetime == ServiceLifetime.Transient)
        {
            _transients[typeof(TService)] = typeof(TImplementation);
        }
        else
        {
            _services.Add(new ServiceDescriptor(typeof(TService), typeof(TImplementation), ServiceLifetime.Singleton));
        }
    }

    public void Register<TService>(IReuse? reuse = null) where TService : class => Register<TService, TService>(reuse);

    public T Resolve<T>(IfUnresolved ifUnresolved = IfUnresolved.Throw)
    {
        _provider ??= _services.BuildServiceProvider();
        // Created outside the provider, which would otherwise keep it until the container is disposed.
        if (_transients.TryGetValue(typeof(T), out var implementation))
        {
            return (T)ActivatorUtilities.CreateInstance(_provider, implementation);
        }
        return ifUnresolved == IfUnresolved.Throw ? _provider.GetRequiredService<T>() : _provider.GetService<T>()!;
    }

    public void Dispose() => _provider?.Dispose();
}
