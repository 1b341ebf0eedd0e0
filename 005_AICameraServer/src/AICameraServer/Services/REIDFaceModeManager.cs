/*
 * Tracks the face re-identification consent mode as a process-wide singleton and, whenever that
 * mode is not Consented_On, blocks face ReID and purges the face vector tables in the background.
 * Initialize creates the instance once, installs IsFaceReIDBlocked as the DbManager block check
 * and may start a purge. NotifyFaceModeChange stores a new mode and starts a purge unless one is
 * already pending. Shutdown cancels the purge and clears the instance. The purge loop retries
 * every 30 seconds until it claims the DB operation slot and succeeds, or is cancelled, with
 * static flags shared across all these paths.
 */
using PriviTec.Log;
using PriviTec.Models;
using ObmeLia.Persistence.Contracts;
using ObmeLia.Persistence.Modules;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace AICameraServer.Services
{
    /// <summary>
    /// REIDFaceMode 변경 처리 관리 클래스
    /// </summary>
    public class REIDFaceModeManager
    {
        /// <summary>
        /// The wait between attempts, used both when the DB slot is busy and after a failed
        /// attempt.
        /// </summary>
        private const int CLEANUP_RETRY_INTERVAL_SECONDS = 30;

        private static readonly Logger m_logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Guards m_instance and m_currentFaceModeInfo; IsFaceReIDBlocked takes m_cleanupStatusLock
        /// while holding this lock, so the lock order is m_lock first, then m_cleanupStatusLock.
        /// </summary>
        private static readonly object m_lock = new object();
        private static REIDFaceModeManager m_instance = null;
        private static readonly object m_cleanupStatusLock = new object();
        /// <summary>
        /// True only while one purge attempt holds the DB operation slot; it is checked and set
        /// under the provider's global DB lock.
        /// </summary>
        private static bool m_isREIDFaceVectorCleanupRunning = false;
        /// <summary>
        /// True from the moment a purge is started until one succeeds or Shutdown runs; while true,
        /// face ReID stays blocked even if consent has returned.
        /// </summary>
        private static bool m_isFaceReIDPurgeIncomplete = false;
        /// <summary>
        /// Created by InitializeInternal and cancelled and nulled by Shutdown; its token is handed
        /// to every purge loop this class starts.
        /// </summary>
        private static CancellationTokenSource m_cleanupCancellationTokenSource;

        private readonly IDbManager m_dbManager;
        private readonly IDbOperationStatusProvider m_statusProvider;
        /// <summary>
        /// Returns true only when the purge finished; false makes PerformDataCleanup throw, so the
        /// loop retries.
        /// </summary>
        private readonly Func<IDbManager, CancellationToken, bool> m_purgeExecutor;
        /// <summary>
        /// Awaited between attempts; the loop stops during a wait only if this throws
        /// OperationCanceledException on cancellation, otherwise it stops at the next while check.
        /// </summary>
        private readonly Func<TimeSpan, CancellationToken, Task> m_retryDelay;
        private REIDFaceModeInfo m_currentFaceModeInfo;

        public static bool IsREIDFaceVectorCleanupRunning
        {
            get
            {
                lock (m_cleanupStatusLock)
                {
                    return m_isREIDFaceVectorCleanupRunning;
                }
            }
            private set
            {
                lock (m_cleanupStatusLock)
                {
                    m_isREIDFaceVectorCleanupRunning = value;
                }
            }
        }

        public static bool IsFaceReIDPurgeIncomplete
        {
            get
            {
                lock (m_cleanupStatusLock)
                {
                    return m_isFaceReIDPurgeIncomplete;
                }
            }
            private set
            {
                lock (m_cleanupStatusLock)
                {
                    m_isFaceReIDPurgeIncomplete = value;
                }
            }
        }

        /// <summary>
        /// False when no instance exists, such as before Initialize or after Shutdown; otherwise
        /// true if a purge is still owed, the mode info is missing or the mode is anything but
        /// Consented_On. Example: Consented_On with a pending purge gives true.
        /// </summary>
        public static bool IsFaceReIDBlocked
        {
            get
            {
                lock (m_lock)
                {
                    return m_instance != null &&
                        (IsFaceReIDPurgeIncomplete ||
                        m_instance.m_currentFaceModeInfo == null ||
                        m_instance.m_currentFaceModeInfo.REIDFaceMode != REIDFaceMode.Consented_On);
                }
            }
        }

        private REIDFaceModeManager(
            IDbManager dbManager,
            IDbOperationStatusProvider statusProvider,
            Func<IDbManager, CancellationToken, bool> purgeExecutor = null,
            Func<TimeSpan, CancellationToken, Task> retryDelay = null)
        {
            // A null database manager or status provider throws ArgumentNullException here, before
            // any instance is stored.
            m_dbManager = dbManager ?? throw new ArgumentNullException(nameof(dbManager));
            m_statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
            m_purgeExecutor = purgeExecutor ?? ((manager, cancellationToken) => manager.PurgeCurrentFaceVectorTables(cancellationToken));
            // Task.Delay throws when the token is cancelled, and the retry loop catches that to
            // stop.
            m_retryDelay = retryDelay ?? ((delay, cancellationToken) => Task.Delay(delay, cancellationToken));
        }

        /// <summary>
        /// 싱글톤 인스턴스 반환
        /// </summary>
        public static REIDFaceModeManager Instance
        {
            // Null before Initialize, after an Initialize call given null mode info, and after
            // Shutdown.
            get
            {
                lock (m_lock)
                {
                    return m_instance;
                }
            }
        }

        /// <summary>
        /// REIDFaceModeManager 초기화
        /// </summary>
        public static void Initialize(IDbManager dbManager, IDbOperationStatusProvider statusProvider, REIDFaceModeInfo initialFaceModeInfo)
        {
            InitializeInternal(dbManager, statusProvider, initialFaceModeInfo);
        }

        /// <summary>
        /// Works like Initialize but lets tests substitute the purge and delay functions.
        /// </summary>
        internal static void InitializeForTest(
            IDbManager dbManager,
            IDbOperationStatusProvider statusProvider,
            REIDFaceModeInfo initialFaceModeInfo,
            Func<IDbManager, CancellationToken, bool> purgeExecutor,
            Func<TimeSpan, CancellationToken, Task> retryDelay)
        {
            InitializeInternal(dbManager, statusProvider, initialFaceModeInfo, purgeExecutor, retryDelay);
        }

        private static void InitializeInternal(
            IDbManager dbManager,
            IDbOperationStatusProvider statusProvider,
            REIDFaceModeInfo initialFaceModeInfo,
            Func<IDbManager, CancellationToken, bool> purgeExecutor = null,
            Func<TimeSpan, CancellationToken, Task> retryDelay = null)
        {
            // Null mode info leaves no instance, so IsFaceReIDBlocked stays false and Instance
            // returns null.
            if (initialFaceModeInfo == null)
            {
                m_logger.WriteError("initialFaceModeInfo is null");
                return;
            }

            lock (m_lock)
            {
                // Later calls are ignored until Shutdown clears the instance, including any new
                // dependencies or mode they carry.
                if (m_instance == null)
                {
                    m_instance = new REIDFaceModeManager(dbManager, statusProvider, purgeExecutor, retryDelay);
                    // The lambda reads the property on each call, so every DB check sees the
                    // current mode, not the mode at install time.
                    DbManager.SetFaceReIDWriteBlockedProvider(() => IsFaceReIDBlocked);
                    m_cleanupCancellationTokenSource = new CancellationTokenSource();
                    
                    // Copies the fields into a new object, so later changes to the caller's object
                    // do not alter the stored mode.
                    m_instance.m_currentFaceModeInfo = new REIDFaceModeInfo()
                    {
                        REIDFaceMode = initialFaceModeInfo.REIDFaceMode,
                        LastModifiedDate = initialFaceModeInfo.LastModifiedDate,
                        LastModifiedUserName = initialFaceModeInfo.LastModifiedUserName
                    };

                    m_logger.WriteInfo($"REIDFaceModeManager initialized with mode: {m_instance.m_currentFaceModeInfo.REIDFaceMode}");
                    
                    // 초기 AI서버 설정값이 Consented_On이 아닌 경우 FaceVector 테이블 전체 비움을 백그라운드에서 시작
                    if (m_instance.m_currentFaceModeInfo.REIDFaceMode != REIDFaceMode.Consented_On)
                    {
                        // Set before the task starts, so blocking applies at once, before the
                        // first attempt runs.
                        IsFaceReIDPurgeIncomplete = true;
                        m_logger.WriteInfo("Plugin startup: Current REIDFaceMode is not Consented_On; starting FaceVector purge. Face ReID reads and writes are blocked until the purge completes.");
                        // The startup cutoff is the current UTC time; PerformDataCleanup only logs
                        // the cutoff and does not pass it to the purge executor.
                        Task.Run(async () => await m_instance.PerformDataCleanupWithRetry(DateTime.UtcNow, m_cleanupCancellationTokenSource.Token));
                    }
                }
            }
        }

        /// <summary>
        /// REIDFaceModeManager 종료 및 리소스 정리
        /// </summary>
        public static void Shutdown()
        {
            // Everything below, including the one-second wait, runs under m_lock, so mode changes
            // and IsFaceReIDBlocked callers wait until shutdown finishes.
            lock (m_lock)
            {
                // A second Shutdown skips this block because the source is already null.
                if (m_cleanupCancellationTokenSource != null && !m_cleanupCancellationTokenSource.IsCancellationRequested)
                {
                    m_logger.WriteInfo("Shutting down REIDFaceModeManager and cancelling FaceVector purge operations");
                    m_cleanupCancellationTokenSource.Cancel();
                    
                    // 진행 중인 정리 작업이 완료될 시간을 조금 기다림
                    Task.Delay(1000).Wait();
                    
                    m_cleanupCancellationTokenSource.Dispose();
                    m_cleanupCancellationTokenSource = null;
                    // Clears both flags so a later Initialize starts fresh; a purge task still
                    // unwinding also clears the running flag in its own finally.
                    IsREIDFaceVectorCleanupRunning = false;
                    IsFaceReIDPurgeIncomplete = false;
                }

                // Runs even when no cancellation was needed, so the block check is removed on
                // every Shutdown.
                DbManager.SetFaceReIDWriteBlockedProvider(null);

                if (m_instance != null)
                {
                    m_instance = null;
                    m_logger.WriteInfo("REIDFaceModeManager shutdown complete");
                }
            }
        }

        /// <summary>
        /// ReIDFaceMode 변경 알림 처리
        /// </summary>
        public void NotifyFaceModeChange(REIDFaceModeInfo newFaceModeInfo)
        {
            if (newFaceModeInfo == null)
            {
                m_logger.WriteError("NotifyFaceModeChange called with null REIDFaceModeInfo");
                return;
            }

            lock (m_lock)
            {
                if (m_currentFaceModeInfo == null)
                {
                    m_logger.WriteError("Current REIDFaceModeInfo is null, cannot process change notification");
                    return;
                }

                // A change is detected by comparing all three fields. The same non-consented mode
                // with a newer date or another user still counts, and it starts a new purge when
                // none is pending.
                if (m_currentFaceModeInfo.REIDFaceMode == newFaceModeInfo.REIDFaceMode &&
                    m_currentFaceModeInfo.LastModifiedDate == newFaceModeInfo.LastModifiedDate &&
                    m_currentFaceModeInfo.LastModifiedUserName == newFaceModeInfo.LastModifiedUserName)
                {
                    m_logger.WriteInfo("REIDFaceMode change notification ignored - no actual change detected");
                    return;
                }

                var newMode = newFaceModeInfo.REIDFaceMode;
                m_logger.WriteInfo($"REIDFaceMode updated to: {newMode}");

                // 변경된 정보 적용
                m_currentFaceModeInfo = new REIDFaceModeInfo()
                {
                    REIDFaceMode = newFaceModeInfo.REIDFaceMode,
                    LastModifiedDate = newFaceModeInfo.LastModifiedDate,
                    LastModifiedUserName = newFaceModeInfo.LastModifiedUserName
                };

                if (newMode != REIDFaceMode.Consented_On)
                {
                    // The cutoff is the change's LastModifiedDate; it is only logged.
                    var cutoffDate = newFaceModeInfo.LastModifiedDate;
                    // Only one purge is owed at a time. A pending loop keeps running with its
                    // earlier cutoff instead of a second loop starting.
                    if (!IsFaceReIDPurgeIncomplete)
                    {
                        IsFaceReIDPurgeIncomplete = true;
                        m_logger.WriteInfo($"REIDFaceMode is {newMode} (not Consented_On); starting FaceVector purge at cutoff {cutoffDate:yyyy-MM-dd HH:mm:ss}. Face ReID reads and writes are now blocked.");
                        // Runs on the thread pool; this method returns without waiting for the
                        // purge.
                        Task.Run(async () => await PerformDataCleanupWithRetry(cutoffDate, m_cleanupCancellationTokenSource.Token));
                    }
                    else
                    {
                        m_logger.WriteInfo($"REIDFaceMode is {newMode}; an existing FaceVector purge is still in progress. Face ReID remains blocked and the existing purge will continue.");
                    }
                    
                }
                else if (IsFaceReIDPurgeIncomplete)
                {
                    // Restoring consent does not cancel the pending purge; blocking lifts when the
                    // purge completes. With no purge pending, the stored Consented_On mode
                    // unblocks at once.
                    m_logger.WriteInfo("REIDFaceMode consent restored while FaceVector purge is in progress. Face ReID remains blocked until the purge completes.");
                }
            }
        }

        /// <summary>
        /// 데이터 정리 프로세스 실행, 실패 시 재시도
        /// </summary>
        private async Task PerformDataCleanupWithRetry(DateTime cutoffDate, CancellationToken cancellationToken)
        {
            int attemptCount = 0;

            // Busy slots and failed attempts never end this loop; only success or cancellation
            // does.
            while (!cancellationToken.IsCancellationRequested)
            {
                attemptCount++;
                m_logger.WriteInfo($"FaceVector purge attempt #{attemptCount} started. Face ReID remains blocked while the purge is incomplete.");

                try
                {
                    bool shouldPerformCleanup = false;

                    // Checking that no other DB job reports running and claiming the slot happen
                    // together under the provider's global lock. The purge itself runs after the
                    // lock is released, because C# forbids await inside a lock block.
                    lock (m_statusProvider.GetGlobalDbOperationLock()) // DB 작업 동시 실행 방지를 위한 글로벌 잠금
                    {
                        if (CanPerformDataCleanup() && !IsREIDFaceVectorCleanupRunning)
                        {
                            IsREIDFaceVectorCleanupRunning = true;
                            shouldPerformCleanup = true;
                        }
                    }

                    if (shouldPerformCleanup)
                    {
                        m_logger.WriteInfo($"FaceVector purge attempt #{attemptCount} acquired the DB operation slot; starting the physical current-vector-store purge.");
                        try
                        {
                            await PerformDataCleanup(cutoffDate, cancellationToken);
                            // The only place the loop clears the pending flag; blocking lifts here
                            // if the stored mode is now Consented_On.
                            IsFaceReIDPurgeIncomplete = false;
                            m_logger.WriteInfo($"FaceVector purge attempt #{attemptCount} completed successfully. PurgeIncomplete=false; FaceReIDBlocked={IsFaceReIDBlocked}.");
                            return; // 성공하면 종료
                        }
                        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                        {
                            // A cancellation from the shutdown token ends the loop quietly.
                            m_logger.WriteInfo($"FaceVector purge attempt #{attemptCount} cancelled by shutdown.");
                            return;
                        }
                        catch (OperationCanceledException ex)
                        {
                            // Any other cancellation comes from the 30-minute timeout in
                            // PerformDataCleanup. It is rewrapped so the general catch below
                            // retries, instead of the outer OperationCanceledException catch
                            // ending the loop.
                            throw new InvalidOperationException("FaceVector purge timed out.", ex);
                        }
                        catch (Exception ex)
                        {
                            m_logger.WriteError($"Exception during FaceVector purge execution: {ex}");
                            // Rethrown to the outer catch, which logs on selected attempts and
                            // waits before the next attempt.
                            throw;
                        }
                        finally
                        {
                            // Releases the slot on every outcome, so a later attempt can claim it.
                            IsREIDFaceVectorCleanupRunning = false;
                            m_logger.WriteInfo($"FaceVector purge attempt #{attemptCount} released the DB operation slot.");
                        }
                    }
                    else
                    {
                        // Logs on attempt 1 and every fifth attempt (1, 5, 10, 15 and so on). A
                        // slot busy for an hour takes about 120 attempts but writes about 25
                        // lines.
                        if (attemptCount == 1 || attemptCount % 5 == 0 || attemptCount == 10 || attemptCount % 50 == 0)
                        {
                            m_logger.WriteInfo($"FaceVector purge attempt #{attemptCount} is waiting for another DB operation to finish. Face ReID remains blocked; retrying in {CLEANUP_RETRY_INTERVAL_SECONDS} seconds...");
                        }
                    }

                    // A cancelled wait throws OperationCanceledException, which the catch below
                    // turns into a quiet exit.
                    await m_retryDelay(TimeSpan.FromSeconds(CLEANUP_RETRY_INTERVAL_SECONDS), cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    m_logger.WriteInfo($"FaceVector purge retry loop cancelled after attempt #{attemptCount}.");
                    return; // 취소된 경우 루프 종료
                }
                catch (Exception ex)
                {
                    // 오류 발생 시 로그하고 다시 시도
                    if (attemptCount == 1 || attemptCount % 5 == 0 || attemptCount == 10 || attemptCount % 50 == 0)
                    {
                        m_logger.WriteError($"Error during FaceVector purge attempt #{attemptCount}: {ex}. Will retry in {CLEANUP_RETRY_INTERVAL_SECONDS} seconds...");
                    }

                    try
                    {
                        // Needs its own try because an exception thrown inside a catch block is
                        // not handled by the sibling catch clauses.
                        await m_retryDelay(TimeSpan.FromSeconds(CLEANUP_RETRY_INTERVAL_SECONDS), cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        m_logger.WriteInfo($"FaceVector purge retry delay cancelled after attempt #{attemptCount}.");
                        return; // 취소된 경우 루프 종료
                    }
                }
            }

            // Reached when the while check sees cancellation without any wait having thrown.
            m_logger.WriteInfo("FaceVector purge retry loop exited due to cancellation.");
        }

        /// <summary>
        /// REIDFaceVector 테이블의 현재 서버가 호환하는 vector segment를 모두 삭제
        /// </summary>
        private async Task PerformDataCleanup(DateTime cutoffDate, CancellationToken cancellationToken)
        {
            m_logger.WriteInfo(
                $"Starting FaceVector table purge requested at {cutoffDate:yyyy-MM-dd HH:mm:ss}; timeout=30 minutes.");

            // Links the shutdown token with a local timeout, so either one cancels the purge run.
            using (var timeoutCts = new CancellationTokenSource())
            using (var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token))
            {
                timeoutCts.CancelAfter(TimeSpan.FromMinutes(30));
                // If the linked token is already cancelled, Task.Run never starts the executor and
                // the await throws. Once the executor is running, cancellation takes effect only
                // if the executor observes the token.
                var completed = await Task.Run(() =>
                    m_purgeExecutor(m_dbManager, linkedCts.Token), linkedCts.Token);

                if (!completed)
                {
                    // A purge that returns false is treated as a failure, and the loop retries
                    // after 30 seconds.
                    throw new InvalidOperationException("FaceVector table purge did not complete.");
                }
            }

            m_logger.WriteInfo(
                "FaceVector table purge completed successfully; all current vector segments were processed.");
        }

        /// <summary>
        /// 현재 데이터 정리 가능 여부 확인
        /// </summary>
        private bool CanPerformDataCleanup()
        {
            // The purge may start only when none of the four provider flags reports work running;
            // any one of them makes the attempt wait and retry.
            return !m_statusProvider.IsThreadMoveDbFilesRunning &&
                   !m_statusProvider.IsCleanupDBTimerCallbackRunning &&
                   !m_statusProvider.IsCheckMaxSizeAndCleanupRunning &&
                   !m_statusProvider.IsWriteLaneWorkRunning;
        }

        /// <summary>
        /// 현재 REIDFaceModeInfo 반환
        /// </summary>
        public REIDFaceModeInfo GetCurrentFaceModeInfo()
        {
            // Returns a copy so callers cannot alter the stored mode; returns null only if no mode
            // has been stored.
            lock (m_lock)
            {
                return m_currentFaceModeInfo == null
                    ? null
                    : new REIDFaceModeInfo
                    {
                        REIDFaceMode = m_currentFaceModeInfo.REIDFaceMode,
                        LastModifiedDate = m_currentFaceModeInfo.LastModifiedDate,
                        LastModifiedUserName = m_currentFaceModeInfo.LastModifiedUserName
                    };
            }
        }
    }
}
