using System;
using System.Collections.Generic;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;

/// <summary>
/// Service provider handed to markup extensions and type converters by the hand-built views and
/// resources, in the shape the XAML compiler gives its own generated context.
/// </summary>
internal static class MarkupContext
{
    /// <summary>
    /// Answers the XAML runtime services itself (root object, target object and property, parent
    /// stack, base URI, name scope, the static namespace providers) and asks the parent provider
    /// for anything else.
    /// </summary>
    public sealed class ServiceProviderContext<TTarget> :
        IServiceProvider,
        ITypeDescriptorContext,
        IRootObjectProvider,
        IUriContext,
        IProvideValueTarget,
        IAvaloniaXamlIlEagerParentStackProvider
    {
        private readonly IServiceProvider _parentProvider;
        private readonly object[] _staticProviders;
        private readonly List<object> _parents = new List<object>();

        /// <summary>
        /// A null parent provider stands for the application root, as it does for the XAML loader,
        /// so resources still resolve through the application.
        /// </summary>
        public ServiceProviderContext(IServiceProvider parentProvider, object[] staticProviders, string baseUri)
        {
            _parentProvider = parentProvider ?? XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null);
            _staticProviders = staticProviders ?? Array.Empty<object>();
            if (baseUri != null)
            {
                // The hand-built documents live in this assembly, so a relative base URI is taken
                // from its resource root; relative asset paths then resolve there too.
                BaseUri = new Uri(new Uri("avares://" + typeof(MarkupContext).Assembly.GetName().Name + "/"), baseUri);
            }

            // A template or deferred resource hands down its own scope; a root builds a new one.
            NameScope = _parentProvider.GetService(typeof(INameScope)) as INameScope ?? new NameScope();
        }

        public TTarget RootObjectValue { get; set; }

        public object IntermediateRootValue { get; set; }

        /// <summary>
        /// The property the next ProvideValue call targets; the target object is the element on top
        /// of the parent stack.
        /// </summary>
        public object TargetPropertyValue { get; set; }

        public INameScope NameScope { get; }

        public Uri BaseUri { get; set; }

        public void PushParent(object parent)
        {
            _parents.Add(parent);
        }

        public void PopParent()
        {
            _parents.RemoveAt(_parents.Count - 1);
        }

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IRootObjectProvider)
                || serviceType == typeof(IUriContext)
                || serviceType == typeof(IProvideValueTarget)
                || serviceType == typeof(IAvaloniaXamlIlParentStackProvider)
                || serviceType == typeof(IAvaloniaXamlIlEagerParentStackProvider)
                || serviceType == typeof(ITypeDescriptorContext))
            {
                return this;
            }

            if (serviceType == typeof(INameScope))
            {
                return NameScope;
            }

            foreach (var provider in _staticProviders)
            {
                if (serviceType.IsInstanceOfType(provider))
                {
                    return provider;
                }
            }

            return _parentProvider.GetService(serviceType);
        }

        object IRootObjectProvider.RootObject => RootObjectValue;

        object IRootObjectProvider.IntermediateRootObject => IntermediateRootValue;

        object IProvideValueTarget.TargetObject => _parents.Count > 0 ? _parents[_parents.Count - 1] : null;

        object IProvideValueTarget.TargetProperty => TargetPropertyValue;

        /// <summary>
        /// The nearest parent comes first, then the parents of the provider this context was made
        /// from.
        /// </summary>
        IEnumerable<object> IAvaloniaXamlIlParentStackProvider.Parents
        {
            get
            {
                for (var i = _parents.Count - 1; i >= 0; i--)
                {
                    yield return _parents[i];
                }

                if (_parentProvider.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer)
                {
                    foreach (var parent in outer.Parents)
                    {
                        yield return parent;
                    }
                }
            }
        }

        IReadOnlyList<object> IAvaloniaXamlIlEagerParentStackProvider.DirectParentsStack => _parents;

        IAvaloniaXamlIlEagerParentStackProvider IAvaloniaXamlIlEagerParentStackProvider.ParentProvider =>
            _parentProvider.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider outer
                ? XamlIlRuntimeHelpers.AsEagerParentStackProvider(outer)
                : null;

        IContainer ITypeDescriptorContext.Container => null;

        object ITypeDescriptorContext.Instance => null;

        PropertyDescriptor ITypeDescriptorContext.PropertyDescriptor => null;

        bool ITypeDescriptorContext.OnComponentChanging() => false;

        void ITypeDescriptorContext.OnComponentChanged()
        {
        }
    }
}
