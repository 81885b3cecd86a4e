// Stand-in for Prism's container abstractions (Prism is not served here), over
// Microsoft.Extensions.DependencyInjection: registrations come in through Populate, Func<T> resolves
// for every registered T, optional constructor parameters keep their defaults when nothing is
// registered (the DI provider's own rule), and navigation targets are kept by name for the host.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        T Resolve<T>() where T : notnull;
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        void RegisterForNavigation(Type viewType, Type viewModelType, string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        void Populate(IServiceCollection services);
    }

    public static class ContainerRegistryExtensions
    {
        /// <summary>
        /// Here the name is required, while Prism's overload makes it optional and falls back to
        /// the view type's name when none is given.
        /// </summary>
        public static void RegisterForNavigation<TView, TViewModel>(this IContainerRegistry containerRegistry, string name)
            => containerRegistry.RegisterForNavigation(typeof(TView), typeof(TViewModel), name);
    }

    public sealed class ContainerExtension : IContainerExtension, IDisposable
    {
        private static readonly MethodInfo CreateFactoryMethod =
            typeof(ContainerExtension).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static)!;

        private readonly IServiceCollection _services = new ServiceCollection();
        private readonly Dictionary<string, (Type View, Type ViewModel)> _navigation = new();
        private ServiceProvider? _provider;

        /// <summary>Views registered for navigation, by name.</summary>
        public IReadOnlyDictionary<string, (Type View, Type ViewModel)> Navigation => _navigation;

        public void Populate(IServiceCollection services)
        {
            EnsureOpen();
            foreach (var descriptor in services)
            {
                _services.Add(descriptor);
            }
        }

        public void RegisterForNavigation(Type viewType, Type viewModelType, string name)
        {
            EnsureOpen();
            _navigation[name] = (viewType, viewModelType);
            _services.AddTransient(viewType);
        }

        public T Resolve<T>() where T : notnull => (T)Resolve(typeof(T));

        public object Resolve(Type type) => Provider.GetRequiredService(type);

        public void Dispose() => _provider?.Dispose();

        private ServiceProvider Provider
        {
            get
            {
                lock (_services)
                {
                    return _provider ??= Build();
                }
            }
        }

        private ServiceProvider Build()
        {
            var serviceTypes = _services.Select(d => d.ServiceType).Where(t => !t.IsGenericTypeDefinition).Distinct().ToList();
            foreach (var serviceType in serviceTypes)
            {
                var factory = CreateFactoryMethod.MakeGenericMethod(serviceType);
                _services.AddTransient(typeof(Func<>).MakeGenericType(serviceType), sp => factory.Invoke(null, new object[] { sp })!);
            }
            return _services.BuildServiceProvider();
        }

        private static Func<T> CreateFactory<T>(IServiceProvider provider) where T : notnull
            => () => provider.GetRequiredService<T>();

        private void EnsureOpen()
        {
            if (_provider is not null)
            {
                throw new InvalidOperationException("The container is already in use; register before the first Resolve.");
            }
        }
    }
}
