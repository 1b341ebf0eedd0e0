/*
 * Serializes storage-root moves, storage maintenance and on-demand migrations so that at most one
 * of them is admitted at a time across the whole process. StorageMaintenanceGate keeps that state
 * in static fields behind one static lock, so separate gate instances still exclude each other.
 * Each gate instance can also carry its own recovery check, which blocks maintenance and migration
 * but not moves. StorageOperationAdmission wraps the gate in a caller-supplied outer lock, running
 * an eligibility check before entry and a status callback after entry or before release.
 * StorageMoveRecoveryLatch is a thread-safe on/off flag that can be read without a lock.
 */
using System;
using System.Threading;

namespace AICameraServer.Modules
{
    internal sealed class StorageMoveRecoveryLatch
    {
        /// <summary>
        /// 0 means clear and nonzero means required; the Volatile reads and writes make a change on
        /// one thread visible to readers on other threads without a lock.
        /// </summary>
        private int m_isRecoveryRequired;

        internal bool IsActive => Volatile.Read(ref m_isRecoveryRequired) != 0;

        /// <summary>
        /// Idempotent: calling it again while the latch is already active changes nothing.
        /// </summary>
        internal void Require()
        {
            Volatile.Write(ref m_isRecoveryRequired, 1);
        }

        internal void Clear()
        {
            Volatile.Write(ref m_isRecoveryRequired, 0);
        }
    }

    internal sealed class StorageMaintenanceGate
    {
        /// <summary>
        /// Optional; when null, recovery never blocks maintenance or migration. It is invoked while
        /// the static lock is held, on every maintenance or migration entry attempt.
        /// </summary>
        private readonly global::System.Func<bool> m_isMoveRecoveryActive;

        internal StorageMaintenanceGate(global::System.Func<bool> isMoveRecoveryActive = null)
        {
            m_isMoveRecoveryActive = isMoveRecoveryActive;
        }

        /// <summary>
        /// Succeeds only when no move, maintenance or migration holds the gate, and returns false
        /// rather than waiting. The recovery check is not consulted here, so a move can start while
        /// recovery is active.
        /// </summary>
        internal bool TryEnterMove()
        {
            lock (s_lock)
            {
                if (s_moveActive || s_maintenanceCount > 0 || s_onDemandMigrationCount > 0)
                {
                    return false;
                }
                s_moveActive = true;
                return true;
            }
        }

        internal void ExitMove()
        {
            ExitMove(null);
        }

        /// <summary>
        /// The callback runs inside the lock before the flag is cleared, so no other operation can
        /// enter between the callback and the release. If the callback throws, the finally block
        /// still frees the gate and the exception then reaches the caller.
        /// </summary>
        internal void ExitMove(System.Action beforeRelease)
        {
            lock (s_lock)
            {
                if (!s_moveActive) throw new InvalidOperationException("The storage move gate was not held.");
                try
                {
                    beforeRelease?.Invoke();
                }
                finally
                {
                    s_moveActive = false;
                }
            }
        }

        /// <summary>
        /// Because any held slot already rejects entry, the count only goes from 0 to 1 here and
        /// back to 0 in ExitMaintenance. Maintenance and migration exclude each other as well as
        /// themselves.
        /// </summary>
        internal bool TryEnterMaintenance()
        {
            lock (s_lock)
            {
                if (s_moveActive || s_maintenanceCount > 0 || s_onDemandMigrationCount > 0 ||
                    (m_isMoveRecoveryActive != null && m_isMoveRecoveryActive()))
                {
                    return false;
                }
                s_maintenanceCount++;
                return true;
            }
        }

        internal void ExitMaintenance()
        {
            lock (s_lock)
            {
                // An unmatched exit throws instead of letting the count go negative.
                if (s_maintenanceCount == 0) throw new InvalidOperationException("The storage maintenance gate was not held.");
                s_maintenanceCount--;
            }
        }

        /// <summary>
        /// Same admission rule as maintenance, including the optional recovery check.
        /// </summary>
        internal bool TryEnterOnDemandMigration()
        {
            lock (s_lock)
            {
                if (s_moveActive || s_maintenanceCount > 0 || s_onDemandMigrationCount > 0 ||
                    (m_isMoveRecoveryActive != null && m_isMoveRecoveryActive()))
                {
                    return false;
                }
                s_onDemandMigrationCount++;
                return true;
            }
        }

        internal void ExitOnDemandMigration()
        {
            lock (s_lock)
            {
                if (s_onDemandMigrationCount == 0) throw new InvalidOperationException("The on-demand migration gate was not held.");
                s_onDemandMigrationCount--;
            }
        }

        // Static so every server instance shares the same gate state. No operation may own both sides.
        private static readonly object s_lock = new object();
        /// <summary>
        /// True from a successful TryEnterMove until ExitMove clears it. All three of these fields
        /// are read and written only under s_lock.
        /// </summary>
        private static bool s_moveActive;
        private static int s_maintenanceCount;
        private static int s_onDemandMigrationCount;
    }

    /// <summary>
    /// Every method takes the caller's outer lock first and the gate's static lock inside it, so
    /// the two locks are always acquired in the same order.
    /// </summary>
    internal sealed class StorageOperationAdmission
    {
        private readonly object m_globalOperationLock;
        private readonly StorageMaintenanceGate m_storageMaintenanceGate;

        internal StorageOperationAdmission(object globalOperationLock, StorageMaintenanceGate storageMaintenanceGate)
        {
            m_globalOperationLock = globalOperationLock ?? throw new System.ArgumentNullException(nameof(globalOperationLock));
            m_storageMaintenanceGate = storageMaintenanceGate ?? throw new System.ArgumentNullException(nameof(storageMaintenanceGate));
        }

        /// <summary>
        /// Moves have no eligibility test and no status mark. This only adds the outer lock around
        /// the gate entry, and the no-op mark cannot trigger the undo step.
        /// </summary>
        internal bool TryEnterMove()
        {
            return TryEnter(
                () => true,
                m_storageMaintenanceGate.TryEnterMove,
                () => { },
                m_storageMaintenanceGate.ExitMove);
        }

        /// <summary>
        /// isEligible runs under the outer lock, so state guarded by that same lock cannot change
        /// between the check and the gate entry. markRunning runs only after the gate is taken.
        /// </summary>
        internal bool TryEnterMaintenance(System.Func<bool> isEligible, System.Action markRunning)
        {
            return TryEnter(
                isEligible,
                m_storageMaintenanceGate.TryEnterMaintenance,
                markRunning,
                m_storageMaintenanceGate.ExitMaintenance);
        }

        /// <summary>
        /// Re-ID cleanup occupies the maintenance slot, so it excludes, and is excluded by, every
        /// maintenance run, move and migration.
        /// </summary>
        internal bool TryEnterReIdCleanup(System.Func<bool> canPerformCleanup, System.Action markCleanupRunning)
        {
            return TryEnterMaintenance(canPerformCleanup, markCleanupRunning);
        }

        internal bool TryEnterOnDemandMigration()
        {
            // The maintenance gate rejects it during storage moves and maintenance.
            lock (m_globalOperationLock) return m_storageMaintenanceGate.TryEnterOnDemandMigration();
        }

        internal void ExitOnDemandMigration()
        {
            lock (m_globalOperationLock) m_storageMaintenanceGate.ExitOnDemandMigration();
        }

        internal void ExitMove()
        {
            lock (m_globalOperationLock) m_storageMaintenanceGate.ExitMove();
        }

        /// <summary>
        /// Unlike the parameterless overload, this one requires a callback. The callback runs
        /// inside both locks before the move flag is cleared.
        /// </summary>
        internal void ExitMove(System.Action markMoveStopped)
        {
            if (markMoveStopped == null) throw new System.ArgumentNullException(nameof(markMoveStopped));
            lock (m_globalOperationLock) m_storageMaintenanceGate.ExitMove(markMoveStopped);
        }

        /// <summary>
        /// Frees the maintenance slot without running any status callback.
        /// </summary>
        internal void ExitReIdCleanup()
        {
            lock (m_globalOperationLock) m_storageMaintenanceGate.ExitMaintenance();
        }

        internal void ExitReIdCleanup(System.Action markCleanupStopped)
        {
            ExitMaintenance(markCleanupStopped);
        }

        /// <summary>
        /// markStopped runs under the outer lock before the slot is freed. The finally block frees
        /// the slot even if markStopped throws, and that exception still reaches the caller.
        /// </summary>
        internal void ExitMaintenance(System.Action markStopped)
        {
            if (markStopped == null) throw new System.ArgumentNullException(nameof(markStopped));
            lock (m_globalOperationLock)
            {
                try
                {
                    markStopped();
                }
                finally
                {
                    m_storageMaintenanceGate.ExitMaintenance();
                }
            }
        }

        /// <summary>
        /// Example: if isEligible returns false, the gate is never touched and the result is false.
        /// If the gate is busy, the result is false and markEntered is never called. If markEntered
        /// throws, exitGate undoes the entry, so a failed start never leaves the slot held.
        /// </summary>
        private bool TryEnter(
            System.Func<bool> isEligible,
            System.Func<bool> tryEnterGate,
            System.Action markEntered,
            System.Action exitGate)
        {
            lock (m_globalOperationLock)
            {
                // Short-circuit order matters here: the gate is taken only after eligibility
                // passes, so a rejected caller needs no cleanup.
                if (!isEligible() || !tryEnterGate()) return false;
                try
                {
                    markEntered();
                    return true;
                }
                catch
                {
                    exitGate();
                    throw;
                }
            }
        }
    }
}
