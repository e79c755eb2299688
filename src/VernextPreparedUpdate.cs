/*
 * Wraps a prepared Vernext handoff so the application can commit it, with or without a restart,
 * and dispose of it.
 */
using Vernext;
using Ixvidor.Updater.Internal;

namespace Ixvidor.Updater.Vernext;

internal sealed class VernextPreparedUpdate(IUpdateHandoff handoff) : IPreparedUpdate
{
  public bool CanRestart => handoff.CanRestart;

  public async ValueTask ApplyAsync(bool restart) {
    UpdateResult result = await handoff.CommitAsync(restart);
    // Both Succeeded and RequiresRestart count as success; any other status throws with the
    // status, phase and diagnostic in the message.
    if (result.Status is not (UpdateResultStatus.Succeeded or UpdateResultStatus.RequiresRestart))
      throw new InvalidOperationException(
        $"Vernext handoff failed ({result.Status}, {result.Phase}): {result.Diagnostic}");
  }

  public ValueTask DisposeAsync() => handoff.DisposeAsync();
}
