/*
 * Runs a storage-root move as a fixed sequence: StorageRootTreeMover.Move, then recording
 * completion through saveMoveState(true), then switching the live path via switchPath. Any failure
 * returns false, and a failure record is attempted only if no completion record was saved.
 * completionStateSaved tells the caller which of these cases happened, so ShouldPersistMoveFailure
 * can stop a later failure record from overwriting a saved completion.
 */
using System;

namespace AICameraServer.Modules
{
    internal static class StorageRootMoveCoordinator
    {
        internal static bool TryMove(
            string sourcePath,
            string destinationPath,
            Func<bool, bool> saveMoveState,
            Action<string> switchPath,
            out bool completionStateSaved)
        {
            if (saveMoveState == null) throw new ArgumentNullException(nameof(saveMoveState));
            if (switchPath == null) throw new ArgumentNullException(nameof(switchPath));

            completionStateSaved = false;
            try
            {
                StorageRootTreeMover.Move(sourcePath, destinationPath);
                // A false return from the save counts as failure: the path is not switched and a
                // failure record is attempted.
                if (!saveMoveState(true))
                {
                    TrySaveMoveState(saveMoveState, false);
                    return false;
                }
                completionStateSaved = true;
                // Example: if switchPath throws here, the catch skips the failure save and returns
                // false with completionStateSaved still true.
                switchPath(destinationPath);
                return true;
            }
            catch
            {
                // Never overwrite the recorded completion state with a failure result.
                if (!completionStateSaved) TrySaveMoveState(saveMoveState, false);
                return false;
            }
        }

        internal static bool ShouldPersistMoveFailure(bool completionStateSaved)
        {
            // A failure may be retained only before a complete true record exists.
            return !completionStateSaved;
        }

        internal static bool RunSettledMoveCleanup(System.Action cleanup, System.Action<System.Exception> onError)
        {
            try
            {
                cleanup();
                return true;
            }
            catch (System.Exception ex)
            {
                onError(ex);
                return false;
            }
        }

        /// <summary>
        /// The save's return value and any exception it throws are ignored.
        /// </summary>
        private static void TrySaveMoveState(Func<bool, bool> saveMoveState, bool completed)
        {
            try
            {
                saveMoveState(completed);
            }
            catch
            {
                // Status persistence must not replace the original move outcome.
            }
        }
    }
}
