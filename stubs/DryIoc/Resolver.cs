// Stand-in for the DryIoc package (not served by any registry here), written from this project's calls.
// Extension methods used by the app (Resolve) and by its composition root (Register...).
namespace DryIoc;

public static class Resolver
{
    public static T Resolve<T>(this IContainer container) =>
        (T)container.Resolve(typeof(T), null, IfUnresolved.Throw)!;

    public static T Resolve<T>(this IContainer container, IfUnresolved ifUnresolved) =>
        (T)container.Resolve(typeof(T), null, ifUnresolved)!;

    public static T Resolve<T>(this IContainer container, object serviceKey) =>
        (T)container.Resolve(typeof(T), serviceKey, IfUnresolved.Throw)!;

    public static object Resolve(this IContainer container, Type serviceType, IfUnresolved ifUnresolved) =>
        container.Resolve(serviceType, null, ifUnresolved)!;
}

public static class Registrator
{
    public static void Register<TService, TImplementation>(this IContainer container, IReuse? reuse = null, object? serviceKey = null)
        where TImplementation : TService =>
        Impl(container).AddType(typeof(TService), typeof(TImplementation), reuse, serviceKey);

    public static void Register<TImplementation>(this IContainer container, IReuse? reuse = null, object? serviceKey = null) =>
        Impl(container).AddType(typeof(TImplementation), typeof(TImplementation), reuse, serviceKey);

    /// <summary>The container hands out this instance on every resolve.</summary>
    public static void RegisterInstance<T>(this IContainer container, T instance, object? serviceKey = null) =>
        Impl(container).AddInstance(typeof(T), instance, serviceKey);

    public static void RegisterDelegate<T>(this IContainer container, Func<IContainer, T> factory, IReuse? reuse = null, object? serviceKey = null)
    {
        ArgumentNullException.ThrowIfNull(factory);
        Impl(container).AddDelegate(typeof(T), c => factory(c), reuse, serviceKey);
    }

    private static Container Impl(IContainer container) =>
        container as Container ?? throw new ContainerException("Registration needs a DryIoc.Container instance.");
}
