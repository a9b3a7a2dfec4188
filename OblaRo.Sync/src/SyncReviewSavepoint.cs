/*
 * Runs apply inside a savepoint on the caller's transaction. A review exception undoes only the
 * work since the savepoint, goes to preserve and is returned, and success returns null.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.Sync;

internal static class SyncReviewSavepoint {
  internal static async Task<SyncReviewException?> RunAsync(
    FbConnection db, FbTransaction transaction, Func<Task> apply,
    Action<SyncReviewException> preserve, CancellationToken cancellation) {
    await using (FbCommand create = SyncFirebird.Command(db, transaction, "SAVEPOINT CATALOG_CHANGE")) {
      await create.ExecuteNonQueryAsync(cancellation);
    }
    try {
      await apply();
      return null;
    } catch (FbException error) when (SyncDataFailure.IsFinalDataFailure(error)) {
      throw SyncDataFailure.Ignored(error);
    } catch (SyncReviewException error) {
      await using (FbCommand rollback = SyncFirebird.Command(
        db, transaction, "ROLLBACK TO SAVEPOINT CATALOG_CHANGE")) {
        await rollback.ExecuteNonQueryAsync(cancellation);
      }
      preserve(error);
      return error;
    }
  }
}
