// Stand-in for the DryIoc package (not served by any registry here), written from this project's calls.
// It is not DryIoc: a small reflection-based container that covers only what the app and its
// composition root use (see Resolver.cs for the Resolve/Register extension methods).
using System.Reflection;

namespace DryIoc;

/// <summary>
/// This stub has only Throw and ReturnDefault, while DryIoc also has ReturnDefaultIfNotRegistered.
/// </summary>
public enum IfUnresolved { Throw, ReturnDefault }

/// <summary>Lifetime of a registration; see <see cref="Reuse"/>. Without one (null) every resolve creates a new instance.</summary>
public interface IReuse { }

/// <summary>
/// Only Singleton is offered here, while DryIoc's Reuse also has Transient, Scoped and other
/// lifetimes.
/// </summary>
public static class Reuse
{
    /// <summary>One instance per container, created on first resolve.</summary>
    public static readonly IReuse Singleton = new Kind("Singleton");

    private sealed class Kind(string name) : IReuse
    {
        public override string ToString() => name;
    }
}

public class ContainerException : InvalidOperationException
{
    public ContainerException(string message) : base(message) { }
    public ContainerException(string message, Exception inner) : base(message, inner) { }
}

public interface IContainer
{
    /// <summary>Resolves <paramref name="serviceType"/> (optionally by key). With ReturnDefault an
    /// unregistered service gives null/default; a registered one whose dependencies fail still throws.</summary>
    object? Resolve(Type serviceType, object? serviceKey, IfUnresolved ifUnresolved);
}

public sealed class Container : IContainer
{
    private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// Only Func wrappers with zero, one or three arguments are recognised here, while DryIoc also
    /// wraps Func with two arguments. A Func&lt;A1, A2, T&gt; is not treated as a wrapper by this
    /// stub.
    /// </summary>
    private static readonly Type[] FuncDefs = [typeof(Func<>), typeof(Func<,>), typeof(Func<,,,>)];

    private readonly List<Registration> _registrations = new();
    private readonly ThreadLocal<List<(object Marker, Type Shown)>> _path = new(() => new());

    internal sealed class Cell { public volatile bool Created; public object? Value; }

    internal sealed class Registration(Type serviceType, object? key, Type? implType, Func<IContainer, object?>? factory, Cell? cell)
    {
        public Type ServiceType { get; } = serviceType;
        public object? Key { get; } = key;
        public Type? ImplType { get; } = implType;          // constructed by reflection
        public Func<IContainer, object?>? Factory { get; } = factory; // RegisterDelegate
        public Cell? Cell { get; } = cell;                  // non-null = singleton (or instance)
    }

    // ---------------------------------------------------------------- registration

    internal void AddType(Type serviceType, Type implType, IReuse? reuse, object? key)
    {
        if (!IsConcrete(implType))
            throw new ContainerException($"Cannot register {Name(implType)}: it is not a concrete class.");
        if (!serviceType.IsAssignableFrom(implType))
            throw new ContainerException($"Cannot register {Name(implType)} as {Name(serviceType)}: it does not implement it.");
        Add(new Registration(serviceType, key, implType, null, reuse == Reuse.Singleton ? new Cell() : null));
    }

    internal void AddInstance(Type serviceType, object? instance, object? key) =>
        Add(new Registration(serviceType, key, null, null, new Cell { Value = instance, Created = true }));

    internal void AddDelegate(Type serviceType, Func<IContainer, object?> factory, IReuse? reuse, object? key) =>
        Add(new Registration(serviceType, key, null, factory, reuse == Reuse.Singleton ? new Cell() : null));

    private void Add(Registration registration)
    {
        lock (_registrations) _registrations.Add(registration);
    }

    /// <summary>The last registration of the type with exactly this key (null = no key).</summary>
    private Registration? Find(Type serviceType, object? key)
    {
        // When several registrations share a service type and key, the last one wins here. DryIoc
        // by default throws when resolving a service that has more than one default registration.
        lock (_registrations)
            return _registrations.LastOrDefault(r => r.ServiceType == serviceType && Equals(r.Key, key));
    }

    /// <summary>All registrations of the type in order: every unkeyed one, and the last one per key.</summary>
    private List<Registration> All(Type serviceType)
    {
        lock (_registrations)
        {
            var list = _registrations.Where(r => r.ServiceType == serviceType).ToList();
            return list.Where((r, i) => r.Key is null || !list.Skip(i + 1).Any(l => Equals(l.Key, r.Key))).ToList();
        }
    }

    // ---------------------------------------------------------------- resolution

    public object? Resolve(Type serviceType, object? serviceKey, IfUnresolved ifUnresolved)
    {
        ArgumentNullException.ThrowIfNull(serviceType);
        if (TryResolve(serviceType, serviceKey, true, out var result))
            return result;
        if (ifUnresolved == IfUnresolved.ReturnDefault)
            return serviceType.IsValueType ? Activator.CreateInstance(serviceType) : null;
        throw new ContainerException($"Unable to resolve {Describe(serviceType, serviceKey)}: it is not registered.");
    }

    /// <summary>With create = false only checks whether the type could be resolved (nothing is built).</summary>
    private bool TryResolve(Type type, object? key, bool create, out object? result)
    {
        result = null;
        if (Find(type, key) is { } registration)
        {
            if (create) result = Create(registration);
            return true;
        }
        if (key is null && (type == typeof(IContainer) || type == typeof(Container)))
        {
            result = this;
            return true;
        }
        if (!type.IsGenericType)
            return false;

        var def = type.GetGenericTypeDefinition();
        var args = type.GetGenericArguments();
        bool ok;
        if (def == typeof(IEnumerable<>))
        {
            if (create) result = Many(args[0]);
            return true;
        }
        if (def == typeof(Lazy<>)) ok = TryResolve(args[0], key, false, out _);
        else if (FuncDefs.Contains(def)) ok = IsConcrete(args[^1]) || TryResolve(args[^1], key, false, out _);
        else return false;

        if (ok && create) result = Wrap(type, key, null);
        return ok;
    }

    private object Many(Type elementType)
    {
        var items = new List<object?>();
        var registrations = All(elementType);
        if (registrations.Count > 0)
            items.AddRange(registrations.Select(Create));
        else if (elementType.IsGenericType && IsWrapper(elementType.GetGenericTypeDefinition()))
            items.AddRange(All(elementType.GetGenericArguments()[^1]).Select(r => Wrap(elementType, r.Key, r))); // e.g. IEnumerable<Func<T>>

        var array = Array.CreateInstance(elementType, items.Count);
        for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
        return array;
    }

    private static bool IsWrapper(Type def) => def == typeof(Lazy<>) || FuncDefs.Contains(def);

    /// <summary>Builds Lazy&lt;T&gt; or Func&lt;..., T&gt;; <paramref name="bound"/> pins it to one registration.</summary>
    private object Wrap(Type wrapperType, object? key, Registration? bound)
    {
        var args = wrapperType.GetGenericArguments();
        var maker = wrapperType.GetGenericTypeDefinition() == typeof(Lazy<>) ? nameof(MakeLazy) : "MakeFunc" + (args.Length - 1);
        return GetType().GetMethod(maker, AnyInstance)!.MakeGenericMethod(args).Invoke(this, [key, bound])!;
    }

    private Lazy<T> MakeLazy<T>(object? key, Registration? bound) =>
        new(() => (T)(bound is not null ? Create(bound) : Resolve(typeof(T), key, IfUnresolved.Throw))!);

    private Func<T> MakeFunc0<T>(object? key, Registration? bound) =>
        () => (T)Produce(typeof(T), key, bound, [], [])!;

    private Func<A1, T> MakeFunc1<A1, T>(object? key, Registration? bound) =>
        a1 => (T)Produce(typeof(T), key, bound, [a1], [typeof(A1)])!;

    private Func<A1, A2, A3, T> MakeFunc3<A1, A2, A3, T>(object? key, Registration? bound) =>
        (a1, a2, a3) => (T)Produce(typeof(T), key, bound, [a1, a2, a3], [typeof(A1), typeof(A2), typeof(A3)])!;

    /// <summary>What a Func factory does on each call: uses the registration (honouring its reuse when
    /// there are no arguments), otherwise constructs a concrete T, passing the runtime arguments.</summary>
    private object? Produce(Type type, object? key, Registration? registration, object?[] args, Type[] argTypes)
    {
        registration ??= Find(type, key);
        if (args.Length == 0)
        {
            if (registration is not null) return Create(registration);
            if (TryResolve(type, key, true, out var result)) return result;
        }
        else if (registration is not null)
        {
            if (registration.ImplType is null)
                throw new ContainerException($"Cannot pass arguments to {Describe(type, key)}: it is registered as an instance or delegate.");
            return Construct(registration.ImplType, args, argTypes);
        }
        if (IsConcrete(type)) return Construct(type, args, argTypes);
        throw new ContainerException($"Unable to resolve {Describe(type, key)}: it is not registered and not a concrete class.");
    }

    private object? Create(Registration registration)
    {
        var cell = registration.Cell;
        if (cell is null) return Build(registration);
        if (cell.Created) return cell.Value;
        lock (cell)
        {
            if (!cell.Created)
            {
                cell.Value = Build(registration);
                cell.Created = true;
            }
            return cell.Value;
        }
    }

    private object? Build(Registration registration) => registration.Factory is { } factory
        ? Guarded(registration, registration.ServiceType, () => factory(this))
        : Construct(registration.ImplType!, [], []);

    private object? Guarded(object marker, Type shown, Func<object?> build)
    {
        var path = _path.Value!;
        if (path.Any(p => Equals(p.Marker, marker)))
            throw new ContainerException("Recursive dependency detected: "
                + string.Join(" -> ", path.Select(p => Name(p.Shown)).Append(Name(shown))));
        path.Add((marker, shown));
        try { return build(); }
        finally { path.RemoveAt(path.Count - 1); }
    }

    private object Construct(Type type, object?[] args, Type[] argTypes) => Guarded(type, type, () =>
    {
        var all = type.GetConstructors(AnyInstance);
        var candidates = all.Any(c => c.IsPublic) ? all.Where(c => c.IsPublic) : all;
        string? firstProblem = null;
        // Here constructors are tried from most parameters down, and the first one whose
        // parameters can all be resolved is used. This differs from DryIoc's default, which
        // expects a single public constructor and throws otherwise.
        foreach (var ctor in candidates.OrderByDescending(c => c.GetParameters().Length))
        {
            var parameters = ctor.GetParameters();
            var values = new object?[parameters.Length];
            var filled = new bool[parameters.Length];
            string? problem = null;
            for (var i = 0; i < args.Length && problem is null; i++)
            {   // each runtime argument goes to the first free parameter that accepts its type
                var j = Array.FindIndex(parameters, p => !filled[p.Position] && p.ParameterType.IsAssignableFrom(argTypes[i]));
                if (j < 0) problem = $"no parameter left for the argument of type {Name(argTypes[i])}";
                else (values[j], filled[j]) = (args[i], true);
            }
            for (var j = 0; j < parameters.Length && problem is null; j++)
            {
                if (filled[j] || TryResolve(parameters[j].ParameterType, null, false, out _)) continue;
                if (parameters[j].HasDefaultValue) (values[j], filled[j]) = (parameters[j].DefaultValue, true);
                else problem = $"cannot resolve parameter '{parameters[j].Name}' of type {Name(parameters[j].ParameterType)}";
            }
            if (problem is not null)
            {
                firstProblem ??= $"{Name(type)}({string.Join(", ", parameters.Select(p => Name(p.ParameterType)))}): {problem}";
                continue;
            }
            try
            {
                for (var j = 0; j < parameters.Length; j++)
                    if (!filled[j]) values[j] = Resolve(parameters[j].ParameterType, null, IfUnresolved.Throw);
            }
            catch (ContainerException e)
            {
                throw new ContainerException($"While constructing {Name(type)}: {e.Message}", e);
            }
            return ctor.Invoke(BindingFlags.DoNotWrapExceptions, null, values, null);
        }
        throw new ContainerException($"Unable to construct {Name(type)}: " + (firstProblem ?? "it has no constructor."));
    })!;

    // ---------------------------------------------------------------- helpers

    private static bool IsConcrete(Type type) =>
        type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && !typeof(Delegate).IsAssignableFrom(type);

    internal static string Name(Type type)
    {
        if (type.IsArray) return Name(type.GetElementType()!) + "[]";
        if (!type.IsGenericType) return type.Name;
        var name = type.Name;
        var tick = name.IndexOf('`');
        return (tick < 0 ? name : name[..tick]) + "<" + string.Join(", ", type.GetGenericArguments().Select(Name)) + ">";
    }

    private static string Describe(Type type, object? key) =>
        key is null ? Name(type) : $"{Name(type)} with service key '{key}'";
}
