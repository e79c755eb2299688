/*
 * Binds the UpdateSource settings section and merges it into update options. For the address,
 * application id and public key, Apply takes the first non-null value among the setting, the
 * defaults and the entry assembly's metadata attributes. The channel comes from the stored
 * preference, else the defaults. ValidateTransport limits which service addresses are accepted.
 */
using System.Reflection;
using Confio;
using Vernext;

namespace Ixvidor.Updater.Vernext;

[SettingsSection("UpdateSource")]
public sealed class VernextSourceSettings
{
  public string? ServiceAddress { get; set; }
  public string? ApplicationId { get; set; }
  public string? PublicKeyPem { get; set; }

  internal UpdateOptions Apply(UpdateOptions defaults, string? channel) {
    IEnumerable<AssemblyMetadataAttribute>? metadata =
      Assembly.GetEntryAssembly()?.GetCustomAttributes<AssemblyMetadataAttribute>();
    string? address = ServiceAddress ?? defaults.ServiceAddress?.OriginalString ?? Metadata("UpdateServiceAddress");
    Uri? serviceAddress = null;
    // A relative or malformed address throws. If no source provides an address, ServiceAddress
    // becomes null even when the defaults held one.
    if (address != null && !Uri.TryCreate(address, UriKind.Absolute, out serviceAddress))
      throw new UpdateSourceConfigurationException("The update service address must be an absolute URI.");
    return defaults with {
      ServiceAddress = serviceAddress,
      ApplicationId = ApplicationId ?? defaults.ApplicationId ?? Metadata("UpdateApplicationId"),
      PublicKeyPem = PublicKeyPem ?? defaults.PublicKeyPem ?? Metadata("UpdatePublicKeyPem"),
      Channel = channel ?? defaults.Channel
    };

    // When several attributes share a key, the last one wins; with no entry assembly every lookup
    // yields null.
    string? Metadata(string name) => metadata?.LastOrDefault(attribute => attribute.Key == name)?.Value;
  }

  internal static void ValidateTransport(Uri address) {
    // Because && binds tighter than ||, a non-HTTPS scheme passes only as HTTP on a loopback host.
    // HTTP on any other host, and any address carrying user info, a query or a fragment, throws.
    if (!address.IsAbsoluteUri
        || address.Scheme != "https" && !(address.Scheme == "http" && address.IsLoopback)
        || address.UserInfo.Length != 0 || address.Query.Length != 0 || address.Fragment.Length != 0)
      throw new UpdateSourceConfigurationException(
        "UpdateSource.ServiceAddress requires HTTPS or loopback HTTP without credentials, query or fragment.");
  }
}
