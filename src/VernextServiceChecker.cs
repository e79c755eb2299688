/*
 * Builds a Vernext JSON checker from update options and forwards checks, history requests and
 * disposal to it; the backend reads Source directly to list and select channels.
 */
using Vernext;

namespace Ixvidor.Updater.Vernext;

internal sealed class VernextServiceChecker : IUpdateChecker, IDisposable {

  internal JsonUpdateChecker Source { get; }

  internal VernextServiceChecker(UpdateOptions options) {
    Uri? address = options.ServiceAddress;
    // The address is checked before the source is built, so a disallowed address throws before any
    // checker exists; a null address skips the check.
    if (address != null) VernextSourceSettings.ValidateTransport(address);
    Source = JsonUpdateChecker.FromService(options);
  }

  public Task<global::Vernext.UpdateCheckResult> CheckAsync(string currentVersion,
                                                            CancellationToken cancellationToken = default)
    => Source.CheckAsync(currentVersion, cancellationToken);

  public Task<global::Vernext.UpdateHistory?> GetHistoryAsync(int offset = 0, CancellationToken cancellationToken = default)
    => Source.GetHistoryAsync(offset, cancellationToken);

  public void Dispose() => Source.Dispose();
}
