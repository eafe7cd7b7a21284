/*
 * Provides a small reflection-based dependency injection container. ServiceCollection gathers
 * registrations keyed by service type. Build validates them: every required constructor parameter
 * must be registered, no singleton may depend on a transient, and no cycles are allowed. It then
 * turns each registration into a factory for a ServiceProvider. The provider runs transient
 * factories on every request, caches singletons behind Lazy so each is built once, and resolves
 * constructor parameters recursively through itself. Disposing the provider disposes only
 * singletons that were actually created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UiPath.Connected.MiniDi;

/// <summary>
/// Minimal dependency injection container backed by constructor-parameter reflection.
/// Validates all registrations at <see cref="Build"/> time, caching singletons in a
/// <see cref="ConcurrentDictionary{TKey, TValue}"/> guarded by <see cref="Lazy{T}"/>.
/// </summary>
public class ServiceCollection
{
    /// <summary>
    /// Keyed by service type, so registering the same type again replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<Type, Registration> _registrations = new();

    public ServiceCollection AddSingleton<TService>(TService instance) where TService : class
    {
        // An instance registration has no implementation type, so validation and cycle detection
        // skip it, and its factory just returns the given object.
        _registrations[typeof(TService)] = new Registration(null, _ => instance, IsSingleton: true);
        return this;
    }

    public ServiceCollection AddSingleton<TService, TImplementation>()
        where TService : class where TImplementation : TService
    {
        _registrations[typeof(TService)] = new Registration(typeof(TImplementation), null, IsSingleton: true);
        return this;
    }

    public ServiceCollection AddTransient<TService, TImplementation>()
        where TService : class where TImplementation : TService
    {
        _registrations[typeof(TService)] = new Registration(typeof(TImplementation), null, IsSingleton: false);
        return this;
    }

    /// <summary>
    /// Entries from other overwrite same-typed entries here; the Registration records are shared
    /// between both collections, not cloned.
    /// </summary>
    public ServiceCollection MergeCollection(ServiceCollection other)
    {
        if (other == null) return this;
        foreach (var (type, reg) in other._registrations)
            _registrations[type] = reg;
        return this;
    }

    public ServiceProvider Build()
    {
        // Validation runs first, so a bad registration throws here rather than at the first
        // resolve.
        ValidateDependencies();

        var factories = new Dictionary<Type, Func<ServiceProvider, object>>();
        var singletonTypes = new HashSet<Type>();

        foreach (var (type, reg) in _registrations)
        {
            // The lambda captures this iteration's reg. CreateInstance still consults this
            // collection's registrations when the service is resolved, not a snapshot taken at
            // Build.
            factories[type] = reg.Factory ?? (provider => CreateInstance(reg.ImplementationType!, provider));
            if (reg.IsSingleton) singletonTypes.Add(type);
        }

        return new ServiceProvider(factories, singletonTypes);
    }

    // ── Validation ──────────────────────────────────────────────────────────

    private void ValidateDependencies()
    {
        foreach (var (_, reg) in _registrations)
        {
            if (reg.ImplementationType is null) continue;

            foreach (var param in GetConstructor(reg.ImplementationType).GetParameters())
            {
                // An unregistered parameter is allowed only when it declares a default value,
                // which CreateInstance then passes.
                if (!param.HasDefaultValue && !_registrations.ContainsKey(param.ParameterType))
                {
                    throw new InvalidOperationException(
                        $"'{reg.ImplementationType.FullName}' requires '{param.ParameterType.FullName}' which is not registered.");
                }

                // Singleton depending on Transient silently captures a stale instance — reject it.
                if (reg.IsSingleton &&
                    _registrations.TryGetValue(param.ParameterType, out var dep) &&
                    !dep.IsSingleton)
                {
                    throw new InvalidOperationException(
                        $"Singleton '{reg.ImplementationType.FullName}' depends on Transient '{param.ParameterType.FullName}', " +
                        $"which would be captured and never released.");
                }
            }
        }

        DetectCircularDependencies();
    }

    private void DetectCircularDependencies()
    {
        var visited = new HashSet<Type>();
        var visiting = new HashSet<Type>();

        foreach (var (type, _) in _registrations)
        {
            if (!visited.Contains(type))
                VisitForCycles(type, visited, visiting);
        }
    }

    /// <summary>
    /// Depth-first search: visiting holds the current path and visited holds finished types.
    /// Example: A needs B and B needs A. A joins visiting, then B does; when A is reached again,
    /// Add fails and the exception names A's implementation.
    /// </summary>
    private void VisitForCycles(Type serviceType, HashSet<Type> visited, HashSet<Type> visiting)
    {
        if (visited.Contains(serviceType)) return;
        if (!visiting.Add(serviceType))
        {
            var name = _registrations.TryGetValue(serviceType, out var r) && r.ImplementationType != null
                ? r.ImplementationType.FullName
                : serviceType.FullName;
            throw new InvalidOperationException($"Circular dependency detected involving '{name}'.");
        }

        if (_registrations.TryGetValue(serviceType, out var reg) && reg.ImplementationType != null)
        {
            foreach (var param in GetConstructor(reg.ImplementationType).GetParameters())
            {
                // Unregistered parameters, which rely on defaults, are not followed.
                if (_registrations.ContainsKey(param.ParameterType))
                    VisitForCycles(param.ParameterType, visited, visiting);
            }
        }

        visiting.Remove(serviceType);
        visited.Add(serviceType);
    }

    // ── Instantiation ────────────────────────────────────────────────────────

    private object CreateInstance(Type implType, ServiceProvider provider)
    {
        // Each parameter is resolved from the provider if registered, otherwise its default value
        // is passed, matching the rule in ValidateDependencies.
        var args = GetConstructor(implType).GetParameters()
            .Select(p => _registrations.ContainsKey(p.ParameterType)
                ? provider.GetRequiredService(p.ParameterType)
                : p.DefaultValue)
            .ToArray();

        return Activator.CreateInstance(implType, args)!;
    }

    private static ConstructorInfo GetConstructor(Type type)
    {
        var ctors = type.GetConstructors();
        // Zero or several public constructors are rejected, both during validation and at
        // creation.
        if (ctors.Length != 1)
            throw new InvalidOperationException($"'{type.FullName}' must have exactly one public constructor.");
        return ctors[0];
    }

    private record Registration(Type? ImplementationType, Func<ServiceProvider, object>? Factory, bool IsSingleton);
}

public class ServiceProvider : IDisposable
{
    private readonly Dictionary<Type, Func<ServiceProvider, object>> _factories;
    private readonly HashSet<Type> _singletonTypes;
    /// <summary>
    /// Under concurrent first requests, GetOrAdd may build several Lazy wrappers but stores only
    /// one, and ExecutionAndPublication lets only that one run the factory, so each singleton is
    /// created once.
    /// </summary>
    private readonly ConcurrentDictionary<Type, Lazy<object>> _singletonCache = new();

    internal ServiceProvider(
        Dictionary<Type, Func<ServiceProvider, object>> factories,
        HashSet<Type> singletonTypes)
    {
        _factories = factories;
        _singletonTypes = singletonTypes;
    }

    public T GetRequiredService<T>() where T : class
        => (T)GetRequiredService(typeof(T));

    public void Dispose()
    {
        // Lock-free snapshot only — skip lazies that were never initialized rather
        // than force-evaluating them, which could deadlock or throw during shutdown.
        foreach (var lazy in _singletonCache.Values)
        {
            // Instance-registered singletons are disposed too, once they have been resolved.
            if (lazy.IsValueCreated)
                (lazy.Value as IDisposable)?.Dispose();
        }
        // After clearing, a later request would build a fresh singleton.
        _singletonCache.Clear();
    }

    internal object GetRequiredService(Type type)
    {
        if (!_factories.TryGetValue(type, out var factory))
            throw new InvalidOperationException($"Service '{type.FullName}' is not registered.");

        // Transient types run their factory on every call; the provider neither keeps nor disposes
        // those instances.
        if (!_singletonTypes.Contains(type))
            return factory(this);

        return _singletonCache.GetOrAdd(
            type,
            _ => new Lazy<object>(() => factory(this), LazyThreadSafetyMode.ExecutionAndPublication)).Value;
    }
}
