// Stand-in for the SDM UI foundation's settings registration (not served here): a settings page
// member kept in the container with its order, normalize and save steps, which the host's settings
// page calls.
using Microsoft.Extensions.DependencyInjection;

namespace SDM.UI.Foundation.Settings
{
    /// <summary>
    /// Registration builds a settings page member, applies each option's step to it, and adds it to
    /// the container as a singleton; Normalize and Save do nothing when their step was never set.
    /// </summary>
    public sealed class CompositeAppMember
    {
        internal CompositeAppMember(string composite, string member, Type settingsType)
        {
            Composite = composite;
            Member = member;
            SettingsType = settingsType;
        }

        public string Composite { get; }
        public string Member { get; }
        public Type SettingsType { get; }
        public int Order { get; internal set; }
        internal Action<object>? NormalizeStep { get; set; }
        internal Func<IServiceProvider, object, Task>? SaveStep { get; set; }

        public void Normalize(object settings) => NormalizeStep?.Invoke(settings);

        public Task Save(IServiceProvider services, object settings) => SaveStep?.Invoke(services, settings) ?? Task.CompletedTask;
    }

    public sealed class AutoSettingsOption
    {
        internal AutoSettingsOption(Action<CompositeAppMember> apply) => Apply = apply;

        internal Action<CompositeAppMember> Apply { get; }
    }

    public static class AutoSettings
    {
        public static AutoSettingsOption Order(int order) => new(member => member.Order = order);

        public static AutoSettingsOption Normalize<T>(Action<T> normalize)
            => new(member => member.NormalizeStep = settings => normalize((T)settings));

        public static AutoSettingsOption Save<T>(Func<IServiceProvider, T, Task> save)
            => new(member => member.SaveStep = (services, settings) => save(services, (T)settings));
    }

    public static class CompositeAppMemberExtensions
    {
        public static IServiceCollection RegisterCompositeAppMember<T>(
            this IServiceCollection services, string composite, string member, params AutoSettingsOption[] options)
        {
            var appMember = new CompositeAppMember(composite, member, typeof(T));
            foreach (var option in options)
            {
                option.Apply(appMember);
            }
            return services.AddSingleton(appMember);
        }
    }
}
