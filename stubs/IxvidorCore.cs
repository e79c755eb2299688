/*
 * Stand-in for the Ixvidor application framework's module system. Modules added to a host builder
 * are configured when the builder builds: each module's ConfigureModule (with the modules it adds,
 * each once), then the ConfigureApplicationServices callbacks, then each PostConfigureServices.
 */
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Ixvidor.Core;

public abstract class IxvidorModule
{
    public virtual void ConfigureModule(ModuleBuilder builder) { }

    public virtual void PostConfigureServices(ModuleContext context) { }
}

public sealed class ModuleContext(IServiceCollection services)
{
    public IServiceCollection Services { get; } = services;
}

public sealed class ModuleBuilder(IServiceCollection services)
{
    internal List<IxvidorModule> Modules { get; } = [];

    public ModuleBuilder AddModule<T>() where T : IxvidorModule, new()
    {
        if (!Modules.Any(module => module is T))
        {
            var module = new T();
            Modules.Add(module);
            module.ConfigureModule(this);
        }
        return this;
    }

    public ModuleBuilder AddSettings(ISettingsContext context)
    {
        foreach (var declaration in context.GetSettingsDeclarations())
        {
            declaration.Register(services);
        }
        return this;
    }
}

public static class IxvidorHostExtensions
{
    public static IHostApplicationBuilder AddModule<T>(this IHostApplicationBuilder builder) where T : IxvidorModule, new()
    {
        Host(builder).Modules.Add(modules => modules.AddModule<T>());
        return builder;
    }

    public static IHostApplicationBuilder ConfigureApplicationServices(this IHostApplicationBuilder builder,
        Action<ModuleContext> configure)
    {
        Host(builder).Callbacks.Add(configure);
        return builder;
    }

    private static ModuleHost Host(IHostApplicationBuilder builder)
    {
        if (builder.Properties.TryGetValue(typeof(ModuleHost), out var existing))
        {
            return (ModuleHost)existing;
        }
        var host = new ModuleHost();
        builder.Properties[typeof(ModuleHost)] = host;
        builder.ConfigureContainer(host);
        return host;
    }

    // Runs the modules inside the builder's own Build, just before the service provider is made.
    private sealed class ModuleHost : IServiceProviderFactory<IServiceCollection>
    {
        public List<Action<ModuleBuilder>> Modules { get; } = [];
        public List<Action<ModuleContext>> Callbacks { get; } = [];

        public IServiceCollection CreateBuilder(IServiceCollection services)
        {
            var modules = new ModuleBuilder(services);
            Modules.ForEach(add => add(modules));
            var context = new ModuleContext(services);
            Callbacks.ForEach(configure => configure(context));
            modules.Modules.ForEach(module => module.PostConfigureServices(context));
            return services;
        }

        public IServiceProvider CreateServiceProvider(IServiceCollection services) => services.BuildServiceProvider();
    }
}
