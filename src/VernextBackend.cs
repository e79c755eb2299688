/*
 * Adapts a Vernext update manager to the application's update backend: it runs checks, converts
 * Vernext check, release, signature and requirement types into the application's own types, pages
 * release history, and wraps downloaded packages as prepared updates. Listing and selecting
 * channels go through the JSON checker taken from a VernextServiceChecker. A backend made by
 * Unavailable has no manager and carries only a reason, so it reports that it can neither check
 * nor install.
 */
using Vernext;
using Ixvidor.Updater.Internal;

namespace Ixvidor.Updater.Vernext;

internal sealed class VernextBackend : IUpdateBackend
{
  private readonly IUpdateManager? _manager;
  private readonly JsonUpdateChecker? _checker;
  private readonly bool _readsJsonManifest;

  public VernextBackend(IUpdateManager manager, bool canInstall, IUpdateChecker? checker = null) {
    _manager = manager;
    // Set only when the checker is a VernextServiceChecker; any other checker, or none, leaves it
    // null and Channel returns null.
    _checker = (checker as VernextServiceChecker)?.Source;
    _readsJsonManifest = manager is global::Vernext.UpdateManager
                         && (checker is VernextServiceChecker or JsonUpdateChecker);
    CanInstallUpdates = canInstall;
  }

  public bool CanInstallUpdates { get; }
  public bool CanCheckForUpdates => _manager != null;
  public string? UnavailableReason { get; }
  public string? Channel => _checker?.Channel;

  /// <summary>
  /// Leaves the manager null, so CanCheckForUpdates is false and CanInstallUpdates stays false.
  /// </summary>
  private VernextBackend(string reason) { UnavailableReason = reason; }

  internal static VernextBackend Unavailable(string reason) => new(reason);

  public Task<IReadOnlyList<string>> GetChannelsAsync(CancellationToken cancellationToken)
    => _checker!.GetChannelsAsync(cancellationToken);

  public void SelectChannel(string channel) => _checker!.SelectChannel(channel);

  public string? CurrentVersion => _manager?.CurrentVersion;

  public async Task<UpdateCheckResult> CheckAsync(CancellationToken cancellationToken) {
    global::Vernext.UpdateCheckResult result = await _manager!.CheckForUpdatesAsync(cancellationToken);
    // The manager's own version and the version the result reports must compare equal; any
    // difference throws before anything is converted.
    if (UpdateVersion.Compare(_manager.CurrentVersion!, result.CurrentVersion) != 0)
      throw new UpdateSourceConfigurationException(
        "The update source reported a different installed version for this process.");

    // The enum values are cast through int, so the Vernext and application enums must share their
    // numeric values.
    UpdateSignatureVerification? signature = result.Signature == null
      ? null
      : new UpdateSignatureVerification(result.Signature.Verified, result.Signature.KeyId,
        result.Signature.Algorithm, result.Signature.Diagnostic,
        (KeyPolicyState)(int)result.Signature.KeyPolicyState, result.Signature.KeyExpiresAt,
        result.Signature.Revoked, (UpdateTrustState)(int)result.Signature.TrustState);

    UpdatePackageRequirements? requirements = null;
    if (result.Requirements != null) {
      var source = result.Requirements;
      requirements = new UpdatePackageRequirements(source.Version, source.Architecture, source.Filename);
    }

    return new UpdateCheckResult(result.CurrentVersion, result.HasUpdate,
      result.AvailableRelease == null
        ? null
        : new UpdateRelease(result.AvailableRelease.Version, result.AvailableRelease.PublishedAt,
          result.AvailableRelease.Mandatory, result.AvailableRelease.Notes,
          result.AvailableRelease.PackageName, result.AvailableRelease.PackageSize, result.AvailableRelease.SignatureSize,
          result, result.MinimumSupportedVersion), result.CheckedAt, result.ErrorMessage,
      requirements, signature);
  }

  /// <summary>
  /// Decides whether an already prepared release is still acceptable after a newer check. With no
  /// minimum it is. On a channel, the release itself must meet the minimum, so release 2.1.0
  /// against minimum 2.0.0 passes. With no channel, it passes only if the earlier check reported
  /// the same minimum; a null previous result fails.
  /// </summary>
  public bool SupportsPrepared(UpdateRelease release, UpdateCheckResult previous, UpdateCheckResult current) {
    string? minimum = current.MinimumSupportedVersion;
    if (minimum == null) return true;
    if (_checker?.Channel != null) return UpdateVersion.Compare(release.Version, minimum) >= 0;
    return previous?.MinimumSupportedVersion == minimum;
  }

  public async Task<UpdateHistoryPage?> GetHistoryAsync(int offset, CancellationToken cancellationToken) {
    global::Vernext.UpdateHistory? page = await _manager!.GetHistoryAsync(offset, cancellationToken);
    // A null page from the manager stays null; otherwise each item is copied and NextOffset is
    // passed through unchanged.
    return page == null ? null : new UpdateHistoryPage(page.Items
      .Select(item => new UpdateHistoryItem(item.Version, item.PublishedAt, item.Notes, item.PackageSize)).ToArray(),
      page.NextOffset);
  }

  public async Task<IPreparedUpdate> PrepareAsync(UpdateRelease release, IProgress<int>? progress,
                                                  CancellationToken cancellationToken)
    => new VernextPreparedUpdate(await _manager!.DownloadAndPrepareAsync((UpdateCandidate)release.Target!,
      progress == null ? null : new DownloadProgress(progress), cancellationToken));

  /// <summary>
  /// Turns byte counts into a percentage, but only while the package downloads and the total is
  /// known and positive; other stages and reports with unknown totals are dropped. The result is
  /// clamped to 0 to 99, so 512 of 1024 bytes reports 50, and 1024 of 1024 reports 99 rather than
  /// 100.
  /// </summary>
  private sealed class DownloadProgress(IProgress<int> progress) : IProgress<global::Vernext.UpdateProgress> {
    public void Report(global::Vernext.UpdateProgress value) {
      if (value.Stage == UpdateProgressStage.DownloadingPackage && value.TotalBytes is > 0)
        progress.Report((int)Math.Clamp(value.CompletedBytes * 100.0 / value.TotalBytes.Value, 0, 99));
    }
  }
}
