/*
 * Registers the Vernext updater module on a host and records an optional feed address and default
 * options as private marker records in the service collection. RegisterSdk later reads the last
 * marker of each kind. With a feed it hands the address straight to AddVernext. Without one it
 * registers a checker factory that combines the registered options, the stored channel preference
 * and the UpdateSource settings into a VernextServiceChecker.
 */
using Confio;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Vernext;
using Ixvidor.Core;

namespace Ixvidor.Updater.Vernext;

/// <summary>
/// Registers the Vernext updater module and, when supplied, its feed address and default options.
/// </summary>

  public static class VernextExtensions
  {

  public static IHostApplicationBuilder AddVernextUpdater(this IHostApplicationBuilder builder,
                                                          UpdateOptions? options = null) => Add(builder, null, options);

  public static IHostApplicationBuilder AddVernextUpdater(this IHostApplicationBuilder builder, Uri updateUrl,
                                                          UpdateOptions? options = null) {
    ArgumentNullException.ThrowIfNull(updateUrl);
    return Add(builder, updateUrl, options);
  }

  public static IServiceCollection ConfigureVernextUpdater(this IServiceCollection services,
                                                           UpdateOptions options) {
    ArgumentNullException.ThrowIfNull(options);
    return Configure(services, null, Snapshot(options));
  }

  public static IServiceCollection ConfigureVernextUpdater(this IServiceCollection services, Uri updateUrl, UpdateOptions? options = null) {
    ArgumentNullException.ThrowIfNull(updateUrl);
    return Configure(services, updateUrl, options == null ? null : Snapshot(options));
  }

  private static IHostApplicationBuilder Add(IHostApplicationBuilder builder, Uri? updateUrl,
                                             UpdateOptions? options) {
    ArgumentNullException.ThrowIfNull(builder);
    // The snapshot is taken now, so changes the caller makes to its collections after this call do
    // not reach the registered options.
    UpdateOptions? snapshot = options == null ? null : Snapshot(options);
    builder.AddModule<VernextUpdaterModule>();
    // The markers are added inside the callback given to ConfigureApplicationServices, not to the
    // builder's own services.
    builder.ConfigureApplicationServices(app => { Configure(app.Services, updateUrl, snapshot); });
    return builder;
  }

  private static IServiceCollection Configure(IServiceCollection services, Uri? updateUrl,
                                              UpdateOptions? options) {
    ArgumentNullException.ThrowIfNull(services);
    // Each call adds another marker rather than replacing one; RegisterSdk uses only the last one
    // registered.
    if (updateUrl != null) services.AddSingleton(new Feed(updateUrl));
    if (options != null) services.AddSingleton(new Defaults(options));
    return services;
  }

  /// <summary>
  /// The with-expression copies the record and replaces both collections with new arrays, so the
  /// snapshot shares neither list with the caller.
  /// </summary>
  private static UpdateOptions Snapshot(UpdateOptions options)
    => options with { RestartArguments = options.RestartArguments.ToArray(), PreservePaths = options.PreservePaths.ToArray() };

  internal static void RegisterSdk(IServiceCollection services) {
    // LastOrDefault lets a later registration win, and only instance registrations yield a Feed or
    // Defaults here.
    Feed? legacyFeed = services.LastOrDefault(item => item.ServiceType == typeof(Feed))?.ImplementationInstance as Feed;
    Defaults? legacyDefaults = services.LastOrDefault(item => item.ServiceType == typeof(Defaults))?.ImplementationInstance as Defaults;
    UpdateOptions defaults = legacyDefaults?.Options ?? new UpdateOptions();
    // TryAdd keeps any UpdateOptions already registered; the factory below uses reference equality
    // to tell that case apart from these defaults.
    services.TryAddSingleton(defaults);
    // The default executor, kept only when the application registered none of its own.
    services.TryAddSingleton<IUpdateExecutor>(provider => new VernextApplicationExecutor(provider.GetRequiredService<UpdateOptions>()));
    // The feed path returns early, so no checker factory is registered from this method.
    if (legacyFeed != null) { services.AddVernext(legacyFeed.Address, null); return; }
    services.TryAddSingleton<IUpdateChecker>(provider => {
      UpdateOptions options = provider.GetRequiredService<UpdateOptions>();
      string? channel = provider.GetRequiredService<ISettings<UpdatePreferences>>().Read().Channel;
      // If the resolved options are the defaults registered above, UpdateSource settings and
      // assembly metadata fill their gaps. Options registered elsewhere are used as given, and
      // only the stored channel preference can override their channel.
      UpdateOptions effective = ReferenceEquals(options, defaults)
        ? provider.GetRequiredService<ISettings<VernextSourceSettings>>().Read().Apply(defaults, channel)
        : options with { Channel = channel ?? options.Channel };
      return new VernextServiceChecker(effective);
    });
    services.AddVernext((UpdateOptions?)null);
  }

  private sealed record Defaults(UpdateOptions Options);
  private sealed record Feed(Uri Address);
}
