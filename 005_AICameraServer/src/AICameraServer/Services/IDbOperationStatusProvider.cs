/*
 * Exposes read-only database status: whether each background maintenance or write task is running,
 * the queue depths and in-flight counts for event and vector writes, and a shared lock object for
 * global database operations.
 */
using System.Data.SQLite;

namespace AICameraServer.Services
{
    public interface IDbOperationStatusProvider
    {
        bool IsThreadMoveDbFilesRunning { get; }
        bool IsCleanupDBTimerCallbackRunning { get; }
        bool IsCheckMaxSizeAndCleanupRunning { get; }
        bool IsREIDFaceVectorCleanupRunning { get; }
        bool IsWriteLaneWorkRunning { get; }

        int EventWriteQueueDepth { get; }
        int VectorWriteQueueDepth { get; }
        int EventWriteInFlightCount { get; }
        int VectorWriteInFlightCount { get; }

        object GetGlobalDbOperationLock();
    }
}
