/*
 * Runs one update of a client install folder. It resolves the target folder and may relaunch a
 * copy of itself from the temp folder, so that the installed update.exe is not locked. Then it
 * asks the user to confirm and, while holding a machine-wide mutex, applies the update. It first
 * asks the server for a chain of patches starting at the version recorded in update.state.json,
 * and falls back to the latest full package if that request fails. Each package is downloaded into
 * a per-run staging folder, extracted, checked, and copied over the install folder after the
 * running client is stopped; files listed in patch.manifest.json are deleted. Progress and log
 * lines go to UpdateProgressUi, and leftover temp folders are removed either directly or by a
 * hidden cmd.exe loop that keeps retrying after this process exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ClientMonitor.Updater
{
    /// <summary>
    /// Holds the entry point and every update step as static methods. Apart from the constants
    /// below there are no static fields: data moves between steps through parameters, the
    /// UpdateState object and the staging folder on disk.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The Global\ prefix makes the mutex visible to every session on the machine, so two
        /// updaters started in different logon sessions still exclude each other.
        /// </summary>
        private const string MutexName = @"Global\clientmonitor-updater";
        /// <summary>
        /// The package must contain this file for a full update. Its name without the extension is
        /// also the process name used to find the running client, stop it, and wait for it to exit.
        /// </summary>
        private const string TargetExeName = "Client_Monitor.exe";
        /// <summary>
        /// Files with this name, or this name plus .config, at the package root are not copied in
        /// place because the running updater image may be locked. ScheduleDeferredUpdaterReplace
        /// copies them later from a cmd loop.
        /// </summary>
        private const string UpdaterExeName = "update.exe";
        /// <summary>
        /// Sent as the boardKey query parameter whenever --board-key is missing or blank.
        /// </summary>
        private const string DefaultBoardKey = "clientmonitor-build";
        /// <summary>
        /// Last fallback in ResolveUpdateBaseUrl, used when neither the command line nor client.cfg
        /// gives a server address.
        /// </summary>
        private const string DefaultBaseUrl = "https://updates.example";
        /// <summary>
        /// Upper bound on polling for the client to disappear after termination; when it expires
        /// the update continues anyway.
        /// </summary>
        private const int ProcessExitWaitMs = 15000;
        /// <summary>
        /// Attempts per file copy. With the linear back-off in TryCopyFileWithRetry, seven sleeps
        /// of 220 × attempt ms add up to 6160 ms before a file is reported as failed. The same
        /// value sets the loop count of the deferred updater copy.
        /// </summary>
        private const int CopyRetryCount = 8;
        /// <summary>
        /// Number of rmdir tries in the cmd loop built by ScheduleTempDelete before it gives up
        /// silently.
        /// </summary>
        private const int TempCleanupAttempts = 8;
        /// <summary>
        /// Passed to ping -n against localhost as a wait between tries. Because ping pauses about
        /// one second between echoes, a count of N waits roughly N-1 seconds.
        /// </summary>
        private const int TempCleanupDelaySeconds = 4;
        /// <summary>
        /// Package metadata file at the payload root. It is read for DeleteFiles and never copied
        /// into the install folder.
        /// </summary>
        private const string PatchManifestFileName = "patch.manifest.json";

        /// <summary>
        /// Single-threaded apartment so that the WinForms dialogs and progress window shown through
        /// UpdateProgressUi can run on this thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // This setting is process-wide, so it must run before the first HttpClient request; it
            // allows the connection to negotiate TLS 1.2 as well as 1.0 and 1.1.
            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls |
                SecurityProtocolType.Tls11 |
                SecurityProtocolType.Tls12;

            // Parsing never fails: unknown arguments are ignored and missing values stay null.
            ManualUpdateOptions options = ManualUpdateOptions.Parse(args);
            string baseDir = ResolveBaseDirectory(options);
            // Diagnostics and the logger both point at the resolved base folder, so a temp worker
            // launched with --base-dir writes into the install folder's logs rather than its own
            // temp folder.
            UpdateProgressUi.ConfigureDiagnostics(baseDir);
            UpdaterLogger logger = new UpdaterLogger(baseDir);
            // The same blank-means-default rule is applied again inside RunManualUpdate; both must
            // stay in step because the dialog and the server request should name the same board.
            string boardKey = string.IsNullOrWhiteSpace(options.BoardKey) ? DefaultBoardKey : options.BoardKey.Trim();

            logger.Write("업데이터 실행 시작");
            logger.Write("대상 폴더: " + baseDir);

            // Null when the entry assembly location cannot be read, in which case no temp handoff
            // is attempted.
            string currentExe = GetCurrentProcessPath();
            // A copy running from the install folder hands off to a temp copy and exits at once,
            // so the installed update.exe is unlocked while files are replaced. If the handoff
            // fails, the update runs in place, and any new update.exe then goes through the
            // deferred replace path. The worker gets --worker, so it never hands off again.
            if (!options.WorkerMode && ShouldRunFromTemp(baseDir, currentExe) && TryLaunchTempWorker(options, baseDir, currentExe))
            {
                // The parent returns before any dialog is shown, so the confirmation and all
                // progress come from the worker process.
                logger.Write("임시 폴더의 업데이터 사본으로 작업을 넘기고 종료합니다.");
                return 0;
            }

            logger.Write("확인 창 표시를 시도합니다.");

            // Confirmation comes before the mutex is taken, so a cancelled run never blocks
            // another updater.
            if (!UpdateProgressUi.ConfirmStart(baseDir, boardKey))
            {
                logger.Write("사용자가 업데이트를 취소했습니다.");
                return 0;
            }

            // The progress window starts only after confirmation. Every later SetStatus, Fail and
            // Complete call assumes it was started here.
            UpdateProgressUi.TryStart();
            UpdateProgressUi.SetContext(baseDir, boardKey);
            UpdateProgressUi.SetStatus("클라이언트 모니터 업데이트", "업데이트 준비 중입니다.", 4);

            // Read in the finally block to choose how long the final message stays visible.
            bool success = false;

            try
            {
                // The mutex is created unowned and claimed with a zero timeout, so a second
                // updater fails at once with exit code 2 instead of queueing behind the first.
                using (Mutex mutex = new Mutex(false, MutexName))
                {
                    if (!mutex.WaitOne(0))
                    {
                        logger.Write("다른 업데이트 작업이 이미 실행 중입니다.");
                        UpdateProgressUi.Fail("다른 업데이트 작업이 이미 실행 중입니다.");
                        return 2;
                    }

                    logger.Write("업데이터가 시작되었습니다.");
                    success = RunManualUpdate(options, baseDir, logger);
                    // Exit codes: 0 for success, including no-op outcomes such as already up to
                    // date; 1 for failure; 2 when another updater holds the mutex.
                    return success ? 0 : 1;
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside RunManualUpdate's own handler, such as mutex errors,
                // and maps them to exit code 1.
                logger.Write("치명적 오류: " + ex.Message);
                UpdateProgressUi.Fail("업데이트 중 예외가 발생했습니다.");
                return 1;
            }
            finally
            {
                // Only a temp worker has UpdaterTemp set. Its own folder cannot be deleted while
                // its exe runs, so the cmd retry loop removes it after this process ends.
                if (!string.IsNullOrWhiteSpace(options.UpdaterTemp))
                {
                    ScheduleTempDelete(options.UpdaterTemp, logger);
                }

                // Keeps the final status visible for 2.6 s after success and 5.2 s after failure
                // before the window closes. This runs on every path, including the early mutex
                // return.
                Thread.Sleep(success ? 2600 : 5200);
                UpdateProgressUi.Close();
            }
        }

        /// <summary>
        /// Returns true for applied updates and for harmless no-ops (no build found, already
        /// current) and false for failures. PendingVersion is recorded before any file is touched
        /// and cleared on every exit path after staging begins. LastAppliedVersion moves forward
        /// only after files are in place, so the next run asks the server for patches from the last
        /// state that actually landed.
        /// </summary>
        private static bool RunManualUpdate(ManualUpdateOptions options, string baseDir, UpdaterLogger logger)
        {
            string statePath = Path.Combine(baseDir, "update.state.json");
            UpdateState state = UpdateState.Load(statePath);
            string boardKey = string.IsNullOrWhiteSpace(options.BoardKey) ? DefaultBoardKey : options.BoardKey.Trim();
            bool updaterSelfReplaceScheduled = false;
            // A missing or unreadable client.cfg yields an empty config, so the URL falls back to
            // Host and then the default. The query parameters taken from config are then simply
            // omitted.
            ClientConfig config = LoadConfig(baseDir, logger);

            if (!string.IsNullOrWhiteSpace(options.UpdateBaseUrl))
            {
                // A command-line base URL overrides whatever client.cfg says, for this run only;
                // it is never written back.
                config.UpdateBaseUrl = options.UpdateBaseUrl.Trim();
            }

            string baseUrl = ResolveUpdateBaseUrl(config);

            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                logger.Write("업데이트 서버 주소를 확인할 수 없습니다.");
                UpdateProgressUi.Fail("업데이트 서버 주소를 확인할 수 없습니다.");
                return false;
            }

            UpdateProgressUi.SetStatus("업데이트 계획 확인", "현재 버전 이후의 패치를 확인하고 있습니다.", 10);

            // The async helpers await with ConfigureAwait(false), so their continuations do not
            // need this blocked thread, and GetResult() can wait for them synchronously.
            UpdatePlanResponse plan = FetchUpdatePlanAsync(baseUrl, boardKey, state.LastAppliedVersion, config, logger).GetAwaiter().GetResult();
            // A null plan covers HTTP errors, empty or unparsable bodies, Success=false and
            // exceptions. In all of these the updater asks for the latest full build instead and
            // wraps it in a plan with strategy "full" and no steps.
            if (plan == null || plan.LatestBuild == null)
            {
                logger.Write("패치 계획 조회에 실패하여 전체 패키지 방식으로 전환합니다.");
                BuildInfo latestBuild = FetchLatestBuildAsync(baseUrl, boardKey, config, logger).GetAwaiter().GetResult();
                if (latestBuild == null)
                {
                    logger.Write("적용 가능한 최신 빌드를 찾지 못했습니다.");
                    UpdateProgressUi.Complete("적용 가능한 최신 빌드가 없습니다.");
                    // Finding nothing to install counts as success, not failure.
                    return true;
                }

                plan = new UpdatePlanResponse
                {
                    Success = true,
                    Strategy = "full",
                    LatestBuild = latestBuild,
                    LatestVersionKey = latestBuild.VersionKey,
                    UpToDate = false,
                    Steps = Array.Empty<PatchStepInfo>()
                };
            }

            BuildInfo build = plan.LatestBuild;
            if (build == null)
            {
                logger.Write("적용 가능한 최신 빌드를 찾지 못했습니다.");
                UpdateProgressUi.Complete("적용 가능한 최신 빌드가 없습니다.");
                return true;
            }

            // A null strategy is logged as "full" because the branch below treats anything other
            // than "patch" as a full package.
            logger.Write(string.Format(
                CultureInfo.InvariantCulture,
                "업데이트 계획 확인: strategy={0}, latest={1}, steps={2}",
                plan.Strategy ?? "full",
                build.VersionKey,
                plan.Steps == null ? 0 : plan.Steps.Length));

            // --force skips the up-to-date check and, at the branch below, also forces a full
            // package even when the server offered patches.
            if (!options.ForceApply && plan.UpToDate)
            {
                logger.Write("이미 최신 버전이 적용되어 있습니다.");
                UpdateProgressUi.Complete("이미 최신 빌드가 적용되어 있습니다.");
                return true;
            }

            // Each run gets a fresh, uniquely named folder under the user temp path. An empty
            // string means creation failed.
            string workDir = CreateStagingDirectory();
            if (string.IsNullOrWhiteSpace(workDir))
            {
                logger.Write("임시 작업 폴더 생성에 실패했습니다.");
                UpdateProgressUi.Fail("임시 작업 폴더 생성에 실패했습니다.");
                return false;
            }

            try
            {
                // Saved before any download, so update.state.json shows which version was being
                // installed if the process is killed mid-way.
                state.PendingVersion = build.VersionKey;
                state.Save(statePath);

                // Patches are used only when the server chose "patch" (any letter case), listed at
                // least one step, and --force was not given; every other case, including a null
                // strategy, downloads the full package.
                if (string.Equals(plan.Strategy, "patch", StringComparison.OrdinalIgnoreCase) &&
                    plan.Steps != null &&
                    plan.Steps.Length > 0 &&
                    !options.ForceApply)
                {
                    updaterSelfReplaceScheduled = ApplyPatchChain(plan.Steps, build, workDir, baseDir, statePath, state, logger);
                }
                else
                {
                    UpdateProgressUi.SetStatus("전체 패키지 다운로드", "최신 전체 패키지를 다운로드하고 있습니다.", 18);
                    // The download and extraction are shown between 18 and 72 percent. The
                    // remaining range covers stopping the client (74) and copying files (78 to
                    // 98).
                    string extractedDir = DownloadAndExtractArchiveAsync(build, workDir, "full-payload", "최신 전체 패키지", 18, 72, logger).GetAwaiter().GetResult();
                    if (string.IsNullOrWhiteSpace(extractedDir))
                    {
                        state.PendingVersion = null;
                        state.Save(statePath);
                        UpdateProgressUi.Fail("업데이트 패키지 다운로드에 실패했습니다.");
                        return false;
                    }

                    PatchPackageManifest payloadManifest;
                    // Full packages must contain Client_Monitor.exe; patch steps are checked
                    // without that requirement.
                    if (!ValidatePayload(extractedDir, true, logger, out payloadManifest))
                    {
                        state.PendingVersion = null;
                        state.Save(statePath);
                        UpdateProgressUi.Fail("패키지 검증에 실패했습니다.");
                        return false;
                    }

                    // The client is stopped only after the package has downloaded and passed the
                    // check, so a failed download leaves the running client untouched.
                    StopRunningTargets(logger, 74);
                    WaitForProcessExit(Path.GetFileNameWithoutExtension(TargetExeName), ProcessExitWaitMs, logger);

                    UpdateProgressUi.SetStatus("파일 교체", "최신 빌드 파일을 현재 폴더에 적용하고 있습니다.", 78);
                    // Passing true makes ApplyPayload schedule the deferred update.exe copy
                    // itself. The return value tells the finally block not to delete the staging
                    // folder that the copy reads from.
                    updaterSelfReplaceScheduled = ApplyPayload(extractedDir, workDir, baseDir, payloadManifest, "최신 전체 패키지", 78, 98, true, logger);
                    // Set only after ApplyPayload returns without throwing. It is saved together
                    // with the cleared PendingVersion just below.
                    state.LastAppliedVersion = build.VersionKey;
                }

                state.PendingVersion = null;
                state.Save(statePath);

                logger.Write("업데이트 적용이 완료되었습니다.");
                UpdateProgressUi.Complete("업데이트가 완료되었습니다. 클라이언트는 자동 실행되지 않습니다.");
                return true;
            }
            catch (Exception ex)
            {
                // LastAppliedVersion is saved as it stands. After a failed patch chain it already
                // holds the last completed step, and after a failed full package it is unchanged.
                state.PendingVersion = null;
                state.Save(statePath);
                logger.Write("업데이트 적용 실패: " + ex.Message);
                UpdateProgressUi.Fail("업데이트 적용에 실패했습니다.");
                return false;
            }
            finally
            {
                // When a deferred replace is pending, the cmd loop copies from this staging folder
                // and deletes it itself once the copy succeeds, so deleting it here would remove
                // the source. Otherwise the folder is deleted now, or the deletion is retried
                // later if files are still locked.
                if (updaterSelfReplaceScheduled)
                {
                    logger.Write("업데이터 자체 파일 교체가 예약되어 임시 폴더 정리를 지연합니다.");
                }
                else if (!TryDeleteDirectory(workDir))
                {
                    ScheduleTempDelete(workDir, logger);
                }
            }
        }

        /// <summary>
        /// Reads client.cfg as a JSON object. For each setting several spellings are tried in order
        /// and the first non-null one wins; any read or parse error is logged and yields an empty
        /// config.
        /// </summary>
        private static ClientConfig LoadConfig(string baseDir, UpdaterLogger logger)
        {
            try
            {
                string configPath = Path.Combine(baseDir, "client.cfg");
                if (!File.Exists(configPath))
                {
                    return new ClientConfig();
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // A top-level JSON array or scalar is not a dictionary, so the cast gives null and
                // an empty config is returned.
                IDictionary<string, object> root = serializer.DeserializeObject(File.ReadAllText(configPath, Encoding.UTF8)) as IDictionary<string, object>;
                if (root == null)
                {
                    return new ClientConfig();
                }

                return new ClientConfig
                {
                    UpdateBaseUrl = GetString(root, "UpdateBaseUrl", "UpdateHost", "UPDATE_BASE_URL"),
                    Host = GetString(root, "Host", "HOST"),
                    ApiKey = GetString(root, "ApiKey", "APIKey", "apiKey"),
                    DeviceId = GetString(root, "DeviceId", "DeviceID", "deviceId", "DeviceIdentifier"),
                    MacAddress = GetString(root, "MacAddress", "MAC", "macAddress")
                };
            }
            catch (Exception ex)
            {
                logger.Write("client.cfg 읽기 실패: " + ex.Message);
                return new ClientConfig();
            }
        }

        /// <summary>
        /// Precedence is UpdateBaseUrl (possibly overridden from the command line), then Host, then
        /// DefaultBaseUrl. Trailing slashes are trimmed so that appending an API path such as
        /// /api/builds/latest produces a single slash.
        /// </summary>
        private static string ResolveUpdateBaseUrl(ClientConfig config)
        {
            if (!string.IsNullOrWhiteSpace(config.UpdateBaseUrl))
            {
                return config.UpdateBaseUrl.Trim().TrimEnd('/');
            }

            if (!string.IsNullOrWhiteSpace(config.Host))
            {
                return config.Host.Trim().TrimEnd('/');
            }

            return DefaultBaseUrl;
        }

        /// <summary>
        /// Asks the server for the chain of patches from currentVersionKey to the latest build.
        /// Every failure returns null instead of throwing, which is what triggers the full-package
        /// fallback in RunManualUpdate.
        /// </summary>
        private static async Task<UpdatePlanResponse> FetchUpdatePlanAsync(
            string baseUrl,
            string boardKey,
            string currentVersionKey,
            ClientConfig config,
            UpdaterLogger logger)
        {
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    // Ten minutes applies to the whole request, headers and body together.
                    http.Timeout = TimeSpan.FromMinutes(10);

                    // A null or blank current version leaves out fromVersionKey entirely, which is
                    // what a first run sends because UpdateState starts empty.
                    string url = BuildApiUrl(baseUrl, "/api/builds/patch-chain", boardKey, config, currentVersionKey);
                    // Logs the URL with the apiKey value replaced, while still showing the other
                    // query parameters.
                    logger.Write("업데이트 계획 조회: " + RedactApiKey(url, config));

                    using (HttpResponseMessage response = await http.GetAsync(url).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            logger.Write(string.Format(CultureInfo.InvariantCulture, "업데이트 계획 조회 실패: {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                            return null;
                        }

                        string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(responseText))
                        {
                            return null;
                        }

                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        UpdatePlanResponse plan = serializer.Deserialize<UpdatePlanResponse>(responseText);
                        // A well-formed reply with Success=false is treated exactly like a network
                        // failure.
                        if (plan == null || !plan.Success)
                        {
                            return null;
                        }

                        // LatestBuild may be missing here; NormalizeBuildInfo ignores null, and
                        // RunManualUpdate then falls back to the full-package request.
                        NormalizeBuildInfo(plan.LatestBuild);
                        if (plan.Steps != null)
                        {
                            foreach (PatchStepInfo step in plan.Steps)
                            {
                                // Step URLs go through the same host and path rewriting as build
                                // URLs before they are downloaded.
                                step.DownloadUrl = NormalizeDownloadUrl(step.DownloadUrl);
                            }
                        }

                        return plan;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write("업데이트 계획 조회 실패: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Asks for the newest full build and reads the "build" object field by field. A 404 means
        /// the board has no build yet; other failures, a missing downloadUrl or fileName, and
        /// exceptions also return null.
        /// </summary>
        private static async Task<BuildInfo> FetchLatestBuildAsync(string baseUrl, string boardKey, ClientConfig config, UpdaterLogger logger)
        {
            try
            {
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(10);

                    string url = BuildApiUrl(baseUrl, "/api/builds/latest", boardKey, config, null);
                    logger.Write("최신 빌드 조회: " + RedactApiKey(url, config));

                    using (HttpResponseMessage response = await http.GetAsync(url).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.NotFound)
                        {
                            logger.Write("빌드 게시판에 최신 빌드가 없습니다.");
                            return null;
                        }

                        if (!response.IsSuccessStatusCode)
                        {
                            logger.Write(string.Format(CultureInfo.InvariantCulture, "최신 빌드 조회 실패: {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                            return null;
                        }

                        string responseText = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(responseText))
                        {
                            return null;
                        }

                        JavaScriptSerializer serializer = new JavaScriptSerializer();
                        // Parsed as a loose dictionary rather than a typed object, so extra or
                        // missing fields do not throw.
                        IDictionary<string, object> root = serializer.DeserializeObject(responseText) as IDictionary<string, object>;
                        if (root == null)
                        {
                            return null;
                        }

                        IDictionary<string, object> buildObject = GetObject(root, "build");
                        if (buildObject == null)
                        {
                            return null;
                        }

                        string downloadUrl = NormalizeDownloadUrl(GetString(buildObject, "downloadUrl"));
                        string fileName = GetString(buildObject, "fileName");
                        string versionKey = GetString(buildObject, "versionKey");
                        // Zero when missing or not numeric. It only serves as the progress total
                        // when the download reply has no Content-Length.
                        long fileSize = GetLong(buildObject, "fileSize");

                        if (string.IsNullOrWhiteSpace(downloadUrl) || string.IsNullOrWhiteSpace(fileName))
                        {
                            return null;
                        }

                        if (string.IsNullOrWhiteSpace(versionKey))
                        {
                            // A build without a version key is identified by its file name, which
                            // is then compared against the stored LastAppliedVersion on later
                            // runs.
                            versionKey = fileName;
                        }

                        BuildInfo build = new BuildInfo
                        {
                            DownloadUrl = downloadUrl,
                            FileName = fileName,
                            FileSize = fileSize,
                            VersionKey = versionKey
                        };

                        NormalizeBuildInfo(build);
                        return build;
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write("최신 빌드 조회 실패: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Streams the zip to stagingRoot\packageKey.zip, extracts it to stagingRoot\packageKey and
        /// returns that folder, or null on any failure. The caller's percent range is split: the
        /// download fills startPercent up to endPercent-8, extraction shows endPercent-4, and
        /// completion shows endPercent.
        /// </summary>
        private static async Task<string> DownloadAndExtractArchiveAsync(
            BuildInfo build,
            string stagingRoot,
            string packageKey,
            string displayName,
            int startPercent,
            int endPercent,
            UpdaterLogger logger)
        {
            string zipPath = Path.Combine(stagingRoot, packageKey + ".zip");
            string payloadDir = Path.Combine(stagingRoot, packageKey);

            try
            {
                using (HttpClient http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(15);

                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // read in chunks below and progress can advance during the download instead of
                    // after it.
                    using (HttpResponseMessage response = await http.GetAsync(build.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            logger.Write(string.Format(CultureInfo.InvariantCulture, "다운로드 실패: {0} {1}", (int)response.StatusCode, response.ReasonPhrase));
                            return null;
                        }

                        // Prefers Content-Length and falls back to the size reported by the
                        // server. When both are 0 the file still downloads, but no percentage
                        // updates are shown.
                        long totalBytes = response.Content.Headers.ContentLength ?? build.FileSize;

                        using (Stream responseStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream fileStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920];
                            long totalRead = 0;
                            int lastPercent = -1;
                            // For the full package (18 to 72) this is 64. When the range is 8 or
                            // narrower, the download band collapses to startPercent.
                            int downloadEndPercent = Math.Max(startPercent, endPercent - 8);

                            while (true)
                            {
                                int read = await responseStream.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                                if (read <= 0)
                                {
                                    break;
                                }

                                await fileStream.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                                totalRead += read;

                                if (totalBytes > 0)
                                {
                                    // Example: 5 MB read of 10 MB with range 18 to 64 gives ratio
                                    // 0.5 and percent 18 + round(0.5 × 46) = 41. Math.Min caps the
                                    // ratio at 1 if the server sends more than it announced.
                                    double ratio = Math.Min(1.0, totalRead / (double)totalBytes);
                                    int percent = startPercent + (int)Math.Round(ratio * (downloadEndPercent - startPercent));
                                    // The UI is updated only when the whole-number percent
                                    // changes, not on every 80 KB chunk.
                                    if (percent != lastPercent)
                                    {
                                        lastPercent = percent;
                                        UpdateProgressUi.SetStatus(
                                            "패키지 다운로드",
                                            string.Format(CultureInfo.InvariantCulture, "{0} 다운로드 중 {1:0}%", displayName, ratio * 100),
                                            percent);
                                    }
                                }
                            }
                        }
                    }
                }

                // Removes leftover output from an earlier extraction, because
                // ZipFile.ExtractToDirectory throws when a file it would write already exists.
                if (Directory.Exists(payloadDir))
                {
                    Directory.Delete(payloadDir, true);
                }

                // The zip file is not deleted; it goes away with the staging folder.
                UpdateProgressUi.SetStatus("패키지 압축 해제", displayName + " 압축을 해제하고 있습니다.", Math.Max(startPercent, endPercent - 4));
                ZipFile.ExtractToDirectory(zipPath, payloadDir);
                UpdateProgressUi.SetStatus("패키지 압축 해제", displayName + " 준비가 완료되었습니다.", endPercent);
                logger.Write(displayName + " 압축 해제가 완료되었습니다.");
                return payloadDir;
            }
            catch (Exception ex)
            {
                logger.Write("패키지 다운로드/압축 해제 실패: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Loads the manifest first, so the out parameter is always set even when the check fails.
        /// The check then requires that the folder exists, that Client_Monitor.exe is present when
        /// requested, and that there is at least one file besides the manifest or a non-empty
        /// delete list. A missing update.exe is only logged.
        /// </summary>
        private static bool ValidatePayload(string payloadDir, bool requireMainExecutable, UpdaterLogger logger, out PatchPackageManifest manifest)
        {
            manifest = LoadPatchManifest(payloadDir, logger);

            if (string.IsNullOrWhiteSpace(payloadDir) || !Directory.Exists(payloadDir))
            {
                logger.Write("압축 해제된 패키지 폴더가 없습니다.");
                return false;
            }

            if (requireMainExecutable)
            {
                if (!File.Exists(Path.Combine(payloadDir, TargetExeName)))
                {
                    logger.Write("패키지에 Client_Monitor.exe가 없습니다.");
                    return false;
                }

                if (!File.Exists(Path.Combine(payloadDir, UpdaterExeName)))
                {
                    logger.Write("패키지에 update.exe가 없습니다.");
                }
            }

            // Only a manifest at the payload root is left out; a file with the same name inside a
            // subfolder counts as content.
            string[] files = Directory.GetFiles(payloadDir, "*", SearchOption.AllDirectories)
                .Select(path => GetRelativePath(payloadDir, path))
                .Where(relative => !IsPatchManifestFile(relative))
                .ToArray();

            if (files.Length == 0)
            {
                // A patch that only deletes files is accepted even though it has nothing to copy.
                if (manifest.DeleteFiles == null || manifest.DeleteFiles.Length == 0)
                {
                    logger.Write("적용할 패치 내용이 없습니다.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Shows the status at the given percent, then closes or kills every process named after
        /// Client_Monitor.exe; callers follow this with WaitForProcessExit.
        /// </summary>
        private static void StopRunningTargets(UpdaterLogger logger, int progressPercent)
        {
            UpdateProgressUi.SetStatus("프로세스 종료", "실행 중인 클라이언트를 종료하고 있습니다.", progressPercent);
            TerminateProcessesByName(Path.GetFileNameWithoutExtension(TargetExeName), logger);
        }

        /// <summary>
        /// Applies the server's steps in the order given: each is downloaded, checked and copied
        /// before the next starts. LastAppliedVersion is saved after each step, so a failure
        /// part-way leaves state at the last completed step. Failures throw IOException for
        /// RunManualUpdate to catch. The update.exe replacement is scheduled once, after all steps,
        /// from the newest step that carried it.
        /// </summary>
        private static bool ApplyPatchChain(
            PatchStepInfo[] steps,
            BuildInfo latestBuild,
            string stagingRoot,
            string baseDir,
            string statePath,
            UpdateState state,
            UpdaterLogger logger)
        {
            bool updaterSelfReplaceScheduled = false;
            string scheduledPayloadDir = null;

            for (int index = 0; index < steps.Length; index++)
            {
                PatchStepInfo step = steps[index];
                // Steps split 70 percentage points starting at 18. Example with 3 steps: index 0
                // gives 18 to 41 (floor of 23.33), index 1 gives 41 to 64, and index 2 gives 64 to
                // 88.
                int startPercent = 18 + (int)Math.Floor(70.0d * index / steps.Length);
                int endPercent = 18 + (int)Math.Floor(70.0d * (index + 1) / steps.Length);
                string label = string.Format(CultureInfo.InvariantCulture, "패치 {0}/{1}", index + 1, steps.Length);

                logger.Write(string.Format(CultureInfo.InvariantCulture, "{0} 적용 준비: {1} -> {2}", label, step.FromVersionKey, step.TargetVersionKey));

                BuildInfo patchBuild = new BuildInfo
                {
                    DownloadUrl = step.DownloadUrl,
                    FileName = step.FileName,
                    FileSize = step.FileSize,
                    VersionKey = step.TargetVersionKey
                };

                // Each step downloads into its own patch-N folder, so earlier payloads stay on
                // disk. That matters because scheduledPayloadDir may point at an earlier step.
                string payloadDir = DownloadAndExtractArchiveAsync(
                    patchBuild,
                    stagingRoot,
                    "patch-" + (index + 1).ToString(CultureInfo.InvariantCulture),
                    label,
                    startPercent,
                    Math.Max(startPercent + 1, endPercent - 6),
                    logger).GetAwaiter().GetResult();

                if (string.IsNullOrWhiteSpace(payloadDir))
                {
                    throw new IOException(label + " 다운로드에 실패했습니다.");
                }

                PatchPackageManifest stepManifest;
                // Patch steps may contain only changed files, so Client_Monitor.exe is not
                // required.
                if (!ValidatePayload(payloadDir, false, logger, out stepManifest))
                {
                    throw new IOException(label + " 검증에 실패했습니다.");
                }

                // The client is stopped once, after the first step's download has passed its
                // check. Later steps download while it is already stopped.
                if (index == 0)
                {
                    StopRunningTargets(logger, Math.Max(startPercent + 1, endPercent - 6));
                    WaitForProcessExit(Path.GetFileNameWithoutExtension(TargetExeName), ProcessExitWaitMs, logger);
                }

                // Passing false means ApplyPayload only reports that update.exe was skipped; the
                // copy is scheduled once below, so repeated steps do not start several cmd loops.
                bool stepUpdaterReplaceScheduled = ApplyPayload(payloadDir, stagingRoot, baseDir, stepManifest, label, Math.Max(startPercent + 1, endPercent - 5), endPercent, false, logger);
                if (stepUpdaterReplaceScheduled)
                {
                    updaterSelfReplaceScheduled = true;
                    // A later step overwrites this, so the updater copied at the end comes from
                    // the newest step that included it.
                    scheduledPayloadDir = payloadDir;
                }

                state.LastAppliedVersion = step.TargetVersionKey;
                state.Save(statePath);

                logger.Write(label + " 적용 완료");
            }

            // Replaces the final step's target key with the latest build's key; normally the two
            // are the same.
            state.LastAppliedVersion = latestBuild.VersionKey;
            state.Save(statePath);

            if (updaterSelfReplaceScheduled)
            {
                UpdateProgressUi.SetStatus("업데이터 교체 예약", "현재 실행 중인 update.exe는 종료 후 교체됩니다.", 99);
                if (string.IsNullOrWhiteSpace(scheduledPayloadDir))
                {
                    throw new IOException("실행 중인 update.exe 교체 예약 대상이 없습니다.");
                }

                // The cmd loop deletes stagingRoot after a successful copy, which is why
                // RunManualUpdate's finally block leaves that folder alone.
                if (!ScheduleDeferredUpdaterReplace(scheduledPayloadDir, stagingRoot, baseDir, logger))
                {
                    throw new IOException("실행 중인 update.exe 교체 예약에 실패했습니다.");
                }
            }

            return updaterSelfReplaceScheduled;
        }

        /// <summary>
        /// Mirrors the payload's folder tree into baseDir, copies every file except the manifest
        /// and the root updater files, then deletes the files listed in the manifest. Copy failures
        /// are collected and thrown together after all files have been tried. Returns whether an
        /// updater file was skipped and so needs the deferred copy.
        /// </summary>
        private static bool ApplyPayload(string payloadDir, string stagingRoot, string baseDir, PatchPackageManifest manifest, string displayName, int startPercent, int endPercent, bool scheduleUpdaterReplace, UpdaterLogger logger)
        {
            Directory.CreateDirectory(baseDir);

            // Shorter paths come first, so each parent folder is created before its children.
            string[] directories = Directory.GetDirectories(payloadDir, "*", SearchOption.AllDirectories)
                .OrderBy(path => path.Length)
                .ToArray();

            foreach (string directory in directories)
            {
                string relativeDir = GetRelativePath(payloadDir, directory);
                if (IsPatchManifestFile(relativeDir))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.Combine(baseDir, relativeDir));
            }

            // Sorting in ordinal, case-insensitive order keeps the copy order, and so the progress
            // text, the same from run to run.
            string[] files = Directory.GetFiles(payloadDir, "*", SearchOption.AllDirectories)
                .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Where(path => !IsPatchManifestFile(GetRelativePath(payloadDir, path)))
                .ToArray();

            string[] deleteFiles = manifest.DeleteFiles ?? Array.Empty<string>();

            // Normally ValidatePayload has already rejected this case; the throw reaches
            // RunManualUpdate's catch as a failed update.
            if (files.Length == 0 && deleteFiles.Length == 0)
            {
                throw new InvalidOperationException("적용할 파일이 없습니다.");
            }

            List<string> failedFiles = new List<string>();
            bool updaterSelfReplaceScheduled = false;

            // Copies and deletions share one progress scale. Example: 3 files and 1 delete over 36
            // to 41; after the second operation the percent is 36 + round(2/4 × 5) = 36 + 2,
            // because Math.Round rounds 2.5 to even.
            int totalOperations = files.Length + deleteFiles.Length;
            int processed = 0;

            foreach (string sourceFile in files)
            {
                string relativePath = GetRelativePath(payloadDir, sourceFile);
                string destinationPath = Path.Combine(baseDir, relativePath);

                processed++;
                int percent = startPercent + (int)Math.Round(processed / (double)Math.Max(1, totalOperations) * Math.Max(0, endPercent - startPercent));
                UpdateProgressUi.SetStatus(
                    "파일 교체",
                    displayName + " - " + relativePath,
                    percent);

                // Only root-level update.exe or update.exe.config match; an update.exe in a
                // subfolder is copied normally.
                if (IsUpdaterSelfFile(relativePath))
                {
                    updaterSelfReplaceScheduled = true;
                    logger.Write("실행 중인 업데이터 파일은 종료 후 교체 예약: " + relativePath);
                    continue;
                }

                // A failed copy does not stop the loop, so as many files as possible are updated
                // before the combined exception is thrown below.
                if (!TryCopyFileWithRetry(sourceFile, destinationPath, logger))
                {
                    failedFiles.Add(relativePath);
                }
            }

            foreach (string deleteFile in deleteFiles)
            {
                processed++;
                // Forward slashes become backslashes and leading separators are removed, so
                // "/lib/a.dll" resolves under baseDir instead of the drive root.
                string deleteRelative = NormalizeRelativePath(deleteFile);
                int percent = startPercent + (int)Math.Round(processed / (double)Math.Max(1, totalOperations) * Math.Max(0, endPercent - startPercent));
                UpdateProgressUi.SetStatus(
                    "파일 정리",
                    displayName + " - " + deleteRelative,
                    percent);

                if (!string.IsNullOrWhiteSpace(deleteRelative))
                {
                    // The updater's own files are never deleted, even when the manifest lists
                    // them.
                    if (IsUpdaterSelfFile(deleteRelative))
                    {
                        logger.Write("실행 중인 업데이터 파일 삭제 요청은 건너뜁니다: " + deleteRelative);
                        continue;
                    }

                    // GetFullPath collapses ".." segments before the check, so "..\other\a.dll"
                    // resolves outside baseDir and is skipped. Appending the separator stops a
                    // sibling folder whose name merely begins with baseDir's name from passing the
                    // prefix test.
                    string deleteTarget = Path.GetFullPath(Path.Combine(baseDir, deleteRelative));
                    if (!deleteTarget.StartsWith(AppendDirectorySeparator(Path.GetFullPath(baseDir)), StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Write("대상 폴더 밖의 파일 삭제 요청은 건너뜁니다: " + deleteRelative);
                        continue;
                    }

                    // A failed delete is only logged and never fails the update.
                    TryDeleteTargetFile(deleteTarget, logger);
                }
            }

            if (failedFiles.Count > 0)
            {
                // The message names at most the first 8 failed paths.
                throw new IOException("파일 교체 실패: " + string.Join(", ", failedFiles.Take(8).ToArray()));
            }

            // Only the full-package path passes true; ApplyPatchChain schedules the copy itself
            // after the last step.
            if (updaterSelfReplaceScheduled && scheduleUpdaterReplace)
            {
                UpdateProgressUi.SetStatus("업데이터 교체 예약", "현재 실행 중인 update.exe는 종료 후 교체됩니다.", Math.Max(startPercent, endPercent));
                if (!ScheduleDeferredUpdaterReplace(payloadDir, stagingRoot, baseDir, logger))
                {
                    throw new IOException("실행 중인 update.exe 교체 예약에 실패했습니다.");
                }
            }

            return updaterSelfReplaceScheduled;
        }

        /// <summary>
        /// Retries only IOException and UnauthorizedAccessException, which are typical of files
        /// still held by a closing process. Any other exception escapes and ends ApplyPayload at
        /// once. Returns false after the last retry fails.
        /// </summary>
        private static bool TryCopyFileWithRetry(string source, string destination, UpdaterLogger logger)
        {
            for (int attempt = 1; attempt <= CopyRetryCount; attempt++)
            {
                try
                {
                    PrepareDestination(destination);
                    File.Copy(source, destination, true);
                    return true;
                }
                catch (Exception ex)
                {
                    if (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (attempt == CopyRetryCount)
                        {
                            logger.Write("파일 복사 실패: " + destination + " / " + ex.Message);
                            return false;
                        }

                        // Back-off grows linearly: 220, 440, … up to 1540 ms before the eighth
                        // attempt.
                        Thread.Sleep(220 * attempt);
                        continue;
                    }

                    throw;
                }
            }

            return false;
        }

        private static bool IsUpdaterSelfFile(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            string normalized = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            if (normalized.IndexOf(Path.DirectorySeparatorChar) >= 0)
            {
                return false;
            }

            return string.Equals(normalized, UpdaterExeName, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalized, UpdaterExeName + ".config", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts a hidden cmd.exe loop that copies the new update.exe (and its .config, if the
        /// package has one) over the installed one and, once that works, deletes the whole staging
        /// root. The copy keeps failing while the old exe is locked, so it succeeds after this
        /// process exits. Returns true as soon as cmd starts, not when the copy succeeds.
        /// </summary>
        private static bool ScheduleDeferredUpdaterReplace(string payloadDir, string stagingRoot, string baseDir, UpdaterLogger logger)
        {
            try
            {
                string sourceExe = Path.Combine(payloadDir, UpdaterExeName);
                if (!File.Exists(sourceExe))
                {
                    logger.Write("교체할 update.exe가 패키지에 없습니다.");
                    return false;
                }

                string targetExe = Path.Combine(baseDir, UpdaterExeName);
                string sourceConfig = sourceExe + ".config";
                string targetConfig = targetExe + ".config";

                // With the current constants this gives 8 tries and a ping count of 5, about 4 s
                // apart, so the loop waits up to roughly half a minute for the updater to exit.
                int retryCount = Math.Max(2, CopyRetryCount);
                int waitSeconds = Math.Max(2, TempCleanupDelaySeconds);
                // Within each try, the && chain exits only when both copies and the rmdir succeed;
                // any failure falls through || to the ping delay. A single % is correct here
                // because the loop runs through cmd /c rather than from a batch file.
                string launcherArgs =
                    "/c " +
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "for /l %i in (1,1,{0}) do ((copy /y \"{1}\" \"{2}\" >nul{3}) && rmdir /s /q \"{4}\" && exit /b 0 || ping 127.0.0.1 -n {5} >nul)",
                        retryCount,
                        sourceExe,
                        targetExe,
                        File.Exists(sourceConfig) ? " && copy /y \"" + sourceConfig + "\" \"" + targetConfig + "\" >nul" : string.Empty,
                        stagingRoot,
                        waitSeconds + 1);

                // The cmd process is not awaited or tracked; it outlives this process by design of
                // the retry loop.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = launcherArgs,
                    WorkingDirectory = baseDir,
                    CreateNoWindow = true,
                    UseShellExecute = false
                });

                logger.Write("update.exe 종료 후 자기 자신 교체를 예약했습니다.");
                return true;
            }
            catch (Exception ex)
            {
                logger.Write("update.exe 지연 교체 예약 실패: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Creates the destination folder and clears the read-only flag, so that overwriting or
        /// deleting the file does not fail with UnauthorizedAccessException. Errors while reading
        /// or changing attributes are swallowed; the copy or delete that follows reports the real
        /// failure.
        /// </summary>
        private static void PrepareDestination(string destination)
        {
            string directory = Path.GetDirectoryName(destination);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            if (File.Exists(destination))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(destination);
                    if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Missing files are skipped without a log line. Any failure is logged and swallowed so
        /// that cleanup never aborts the update.
        /// </summary>
        private static void TryDeleteTargetFile(string destination, UpdaterLogger logger)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(destination) || !File.Exists(destination))
                {
                    return;
                }

                PrepareDestination(destination);
                File.Delete(destination);
                logger.Write("삭제 파일 정리: " + destination);
            }
            catch (Exception ex)
            {
                logger.Write("삭제 파일 정리 실패: " + destination + " / " + ex.Message);
            }
        }

        /// <summary>
        /// For each process with the name, it first asks for a graceful close through
        /// CloseMainWindow and waits up to 3 s, then kills whatever is still running and waits up
        /// to 5 s. Errors on one process are logged and the loop moves to the next.
        /// </summary>
        private static void TerminateProcessesByName(string processName, UpdaterLogger logger)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName(processName);
                foreach (Process process in processes)
                {
                    try
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }

                        logger.Write("프로세스 종료 시도: " + process.ProcessName + " (PID " + process.Id.ToString(CultureInfo.InvariantCulture) + ")");

                        try
                        {
                            // CloseMainWindow returns false when the process has no main window,
                            // and then the code goes straight to Kill.
                            if (process.CloseMainWindow())
                            {
                                process.WaitForExit(3000);
                            }
                        }
                        catch
                        {
                        }

                        if (!process.HasExited)
                        {
                            process.Kill();
                            process.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Write("프로세스 종료 실패: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Write("프로세스 목록 조회 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Polls every 250 ms until no process with the name is running or the timeout passes.
        /// Subtracting and comparing with zero keeps the deadline correct when
        /// Environment.TickCount wraps past int.MaxValue. A timeout is only logged; the caller
        /// continues anyway.
        /// </summary>
        private static void WaitForProcessExit(string processName, int timeoutMs, UpdaterLogger logger)
        {
            int deadline = Environment.TickCount + timeoutMs;
            while (Environment.TickCount - deadline < 0)
            {
                bool anyRunning = Process.GetProcessesByName(processName).Any(p => !p.HasExited);
                if (!anyRunning)
                {
                    return;
                }

                Thread.Sleep(250);
            }

            logger.Write("프로세스가 종료되지 않았지만 계속 진행합니다: " + processName);
        }

        /// <summary>
        /// True only when the running exe sits in the target folder. With --base-dir pointing
        /// elsewhere, the updater runs in place because its own file is not being replaced.
        /// </summary>
        private static bool ShouldRunFromTemp(string baseDir, string currentExe)
        {
            if (string.IsNullOrWhiteSpace(baseDir) || string.IsNullOrWhiteSpace(currentExe))
            {
                return false;
            }

            string currentDir = Path.GetDirectoryName(currentExe);
            if (string.IsNullOrWhiteSpace(currentDir))
            {
                return false;
            }

            return PathsEqual(baseDir, currentDir);
        }

        /// <summary>
        /// Copies this exe, and its .config if present, into a new temp folder and starts that copy
        /// with --worker, --base-dir, --updater-temp and any forwarded options. It does not wait
        /// for the child. Any failure returns false, and the caller then runs the update in place.
        /// </summary>
        private static bool TryLaunchTempWorker(ManualUpdateOptions options, string baseDir, string currentExe)
        {
            if (string.IsNullOrWhiteSpace(currentExe) || !File.Exists(currentExe))
            {
                return false;
            }

            try
            {
                // The "N" format gives 32 hex digits without dashes, so each run gets its own
                // folder.
                string tempRoot = Path.Combine(Path.GetTempPath(), "clientmonitor-updater-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempRoot);

                string tempExe = Path.Combine(tempRoot, UpdaterExeName);
                File.Copy(currentExe, tempExe, true);

                string configPath = currentExe + ".config";
                if (File.Exists(configPath))
                {
                    File.Copy(configPath, tempExe + ".config", true);
                }

                // An explicit --base-dir is required because ResolveBaseDirectory would otherwise
                // pick the temp copy's own folder. --updater-temp tells the worker which folder to
                // schedule for deletion when it finishes.
                List<string> workerArgs = new List<string>
                {
                    "--worker",
                    "--base-dir", baseDir,
                    "--updater-temp", tempRoot
                };

                if (!string.IsNullOrWhiteSpace(options.UpdateBaseUrl))
                {
                    workerArgs.Add("--update-base");
                    workerArgs.Add(options.UpdateBaseUrl);
                }

                if (!string.IsNullOrWhiteSpace(options.BoardKey))
                {
                    workerArgs.Add("--board-key");
                    workerArgs.Add(options.BoardKey);
                }

                if (options.ForceApply)
                {
                    workerArgs.Add("--force");
                }

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = tempExe,
                    Arguments = BuildArguments(workerArgs),
                    WorkingDirectory = tempRoot,
                    UseShellExecute = false
                };

                // The child inherits no output redirection, and its exit code is never read.
                Process.Start(psi);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Precedence is --base-dir (made absolute), then the entry exe's folder, then the
        /// AppDomain base directory.
        /// </summary>
        private static string ResolveBaseDirectory(ManualUpdateOptions options)
        {
            if (!string.IsNullOrWhiteSpace(options.BaseDir))
            {
                return Path.GetFullPath(options.BaseDir);
            }

            string exePath = GetCurrentProcessPath();
            if (!string.IsNullOrWhiteSpace(exePath))
            {
                string exeDir = Path.GetDirectoryName(exePath);
                if (!string.IsNullOrWhiteSpace(exeDir))
                {
                    return exeDir;
                }
            }

            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Uses the entry assembly's location; returns null when there is no entry assembly or
        /// reading the location throws.
        /// </summary>
        private static string GetCurrentProcessPath()
        {
            try
            {
                Assembly entryAssembly = Assembly.GetEntryAssembly();
                return entryAssembly == null ? null : entryAssembly.Location;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns an empty string on failure, which RunManualUpdate checks before it saves any
        /// pending state.
        /// </summary>
        private static string CreateStagingDirectory()
        {
            try
            {
                string root = Path.Combine(Path.GetTempPath(), "clientmonitor-update-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(root);
                return root;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A blank or missing path counts as already deleted. Only an exception during deletion
        /// returns false, which sends the path to ScheduleTempDelete.
        /// </summary>
        private static bool TryDeleteDirectory(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    return true;
                }

                Directory.Delete(path, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts a hidden cmd loop that retries rmdir up to TempCleanupAttempts times with a ping
        /// delay between tries, about 3 s each with the current constants, so a folder locked by a
        /// still-running process is removed once it is freed. A folder that is already missing
        /// needs no loop; failing to start cmd is only logged.
        /// </summary>
        private static void ScheduleTempDelete(string tempDir, UpdaterLogger logger)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tempDir) || !Directory.Exists(tempDir))
                {
                    return;
                }

                string batchArgs =
                    "/c " +
                    string.Format(CultureInfo.InvariantCulture, "for /l %i in (1,1,{0}) do (rmdir /s /q \"{1}\" && exit /b 0 || ping 127.0.0.1 -n {2} > nul)",
                        TempCleanupAttempts,
                        tempDir,
                        TempCleanupDelaySeconds);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = batchArgs,
                    CreateNoWindow = true,
                    UseShellExecute = false
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                logger.Write("임시 폴더 정리 예약 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// Quotes every value and joins them with single spaces into one command line for
        /// ProcessStartInfo.Arguments.
        /// </summary>
        private static string BuildArguments(IEnumerable<string> values)
        {
            List<string> args = new List<string>();
            foreach (string value in values)
            {
                args.Add(Quote(value));
            }

            return string.Join(" ", args.ToArray());
        }

        /// <summary>
        /// Null becomes an empty quoted argument. Every backslash is doubled and every quote
        /// escaped before the value is wrapped in quotes; for example C:\x becomes "C:\\x".
        /// </summary>
        private static string Quote(string value)
        {
            if (value == null)
            {
                return "\"\"";
            }

            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Compares absolute forms with trailing separators removed, ignoring case, so "C:\App\"
        /// equals "c:\app". A path that GetFullPath rejects makes the comparison false.
        /// </summary>
        private static bool PathsEqual(string left, string right)
        {
            try
            {
                string l = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar);
                string r = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(l, r, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds the relative path with Uri.MakeRelativeUri. The trailing separator makes the base
        /// count as a folder rather than a file, and unescaping turns %20 and similar back into
        /// characters. Example: base C:\p and C:\p\sub\a b.dll give "sub\a b.dll".
        /// </summary>
        private static string GetRelativePath(string basePath, string fullPath)
        {
            Uri baseUri = new Uri(AppendDirectorySeparator(basePath));
            Uri fullUri = new Uri(fullPath);
            return Uri.UnescapeDataString(baseUri.MakeRelativeUri(fullUri).ToString().Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Adds a single trailing separator unless one is already there.
        /// </summary>
        private static string AppendDirectorySeparator(string path)
        {
            if (path.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                return path;
            }

            return path + Path.DirectorySeparatorChar;
        }

        private static string NormalizeDownloadUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return string.Empty;
            }

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return url;
            }

            UriBuilder builder = new UriBuilder(uri);
            if (builder.Port == 9006)
            {
                builder.Port = -1;
            }

            List<string> segments = builder.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (segments.Count > 0 && string.Equals(segments[0], "web", StringComparison.OrdinalIgnoreCase))
            {
                segments.RemoveAt(0);
            }

            builder.Path = segments.Count == 0 ? "/" : "/" + string.Join("/", segments.ToArray());
            return builder.Uri.ToString();
        }

        private static string BuildApiUrl(string baseUrl, string path, string boardKey, ClientConfig config, string currentVersionKey)
        {
            StringBuilder url = new StringBuilder();
            url.Append(baseUrl.TrimEnd('/'));
            url.Append(path);
            url.Append("?boardKey=");
            url.Append(Uri.EscapeDataString(boardKey));
            AppendQueryParameter(url, "apiKey", config.ApiKey);
            AppendQueryParameter(url, "macAddress", config.MacAddress);
            AppendQueryParameter(url, "deviceId", config.DeviceId);
            AppendQueryParameter(url, "fromVersionKey", currentVersionKey);
            return url.ToString();
        }

        /// <summary>
        /// Looks for the key trimmed and escaped exactly as AppendQueryParameter wrote it, so the
        /// logged URL hides it; without a key the URL is returned unchanged.
        /// </summary>
        private static string RedactApiKey(string url, ClientConfig config)
        {
            string apiKey = config.ApiKey == null ? null : config.ApiKey.Trim();
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(apiKey))
            {
                return url;
            }

            return url.Replace("apiKey=" + Uri.EscapeDataString(apiKey), "apiKey=***");
        }

        /// <summary>
        /// Always appends with '&amp;' because BuildApiUrl has already started the query with
        /// boardKey.
        /// </summary>
        private static void AppendQueryParameter(StringBuilder builder, string name, string value)
        {
            string trimmed = value == null ? null : value.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                return;
            }

            builder.Append('&');
            builder.Append(name);
            builder.Append('=');
            builder.Append(Uri.EscapeDataString(trimmed));
        }

        /// <summary>
        /// Rewrites the download URL and uses the file name as the version key when none was given,
        /// so later version comparisons always have a non-null key.
        /// </summary>
        private static void NormalizeBuildInfo(BuildInfo build)
        {
            if (build == null)
            {
                return;
            }

            build.DownloadUrl = NormalizeDownloadUrl(build.DownloadUrl);
            if (string.IsNullOrWhiteSpace(build.VersionKey))
            {
                build.VersionKey = build.FileName ?? string.Empty;
            }
        }

        /// <summary>
        /// Always returns an object, never null. A missing folder, missing file, empty JSON or
        /// parse error gives an empty manifest whose DeleteFiles is null, and only the parse error
        /// is logged.
        /// </summary>
        private static PatchPackageManifest LoadPatchManifest(string payloadDir, UpdaterLogger logger)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(payloadDir) || !Directory.Exists(payloadDir))
                {
                    return new PatchPackageManifest();
                }

                string manifestPath = Path.Combine(payloadDir, PatchManifestFileName);
                if (!File.Exists(manifestPath))
                {
                    return new PatchPackageManifest();
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = File.ReadAllText(manifestPath, Encoding.UTF8);
                return serializer.Deserialize<PatchPackageManifest>(json) ?? new PatchPackageManifest();
            }
            catch (Exception ex)
            {
                logger.Write("패치 메타데이터 읽기 실패: " + ex.Message);
                return new PatchPackageManifest();
            }
        }

        /// <summary>
        /// Matches only the manifest at the payload root, after normalizing separators, so a file
        /// with the same name in a subfolder is treated as ordinary content.
        /// </summary>
        private static bool IsPatchManifestFile(string relativePath)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return false;
            }

            return string.Equals(NormalizeRelativePath(relativePath), PatchManifestFileName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Treats null as empty, turns forward slashes into backslashes and removes leading
        /// separators so the result can be combined with a base folder.
        /// </summary>
        private static string NormalizeRelativePath(string relativePath)
        {
            return (relativePath ?? string.Empty)
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
                .TrimStart(Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// Tries each alias in order and returns the first non-null value converted to text with
        /// the invariant culture, so a JSON number also comes back as a string. Returns null when
        /// none match.
        /// </summary>
        private static string GetString(IDictionary<string, object> source, params string[] names)
        {
            foreach (string name in names)
            {
                object value;
                if (source.TryGetValue(name, out value) && value != null)
                {
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }

            return null;
        }

        /// <summary>
        /// Goes through the value's invariant text so that int, long and decimal JSON values all
        /// parse; a missing, null or unparsable value gives 0.
        /// </summary>
        private static long GetLong(IDictionary<string, object> source, string name)
        {
            object value;
            if (!source.TryGetValue(name, out value) || value == null)
            {
                return 0;
            }

            long parsed;
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }

            return 0;
        }

        /// <summary>
        /// A missing key, a null value or a value that is not a JSON object all give null.
        /// </summary>
        private static IDictionary<string, object> GetObject(IDictionary<string, object> source, string name)
        {
            object value;
            if (!source.TryGetValue(name, out value) || value == null)
            {
                return null;
            }

            return value as IDictionary<string, object>;
        }

        /// <summary>
        /// Holds the parsed command line. Flags match exactly and case-sensitively, unknown
        /// arguments are skipped, and a repeated option keeps its last value.
        /// </summary>
        private sealed class ManualUpdateOptions
        {
            public string BaseDir { get; private set; }
            public string UpdateBaseUrl { get; private set; }
            public string BoardKey { get; private set; }
            public string UpdaterTemp { get; private set; }
            public bool WorkerMode { get; private set; }
            public bool ForceApply { get; private set; }

            public static ManualUpdateOptions Parse(string[] args)
            {
                ManualUpdateOptions options = new ManualUpdateOptions();

                for (int i = 0; i < args.Length; i++)
                {
                    string arg = args[i] ?? string.Empty;
                    switch (arg)
                    {
                        case "--worker":
                            options.WorkerMode = true;
                            break;
                        case "--force":
                            options.ForceApply = true;
                            break;
                        case "--base-dir":
                            options.BaseDir = GetOptionalValue(args, ref i);
                            break;
                        case "--update-base":
                        case "--update-base-url":
                            options.UpdateBaseUrl = GetOptionalValue(args, ref i);
                            break;
                        case "--board-key":
                            options.BoardKey = GetOptionalValue(args, ref i);
                            break;
                        case "--updater-temp":
                            options.UpdaterTemp = GetOptionalValue(args, ref i);
                            break;
                    }
                }

                return options;
            }

            /// <summary>
            /// Takes the following argument whatever it is, even another flag, and advances the
            /// index past it. At the end of the list it returns null and leaves the index where it
            /// was.
            /// </summary>
            private static string GetOptionalValue(string[] args, ref int index)
            {
                int next = index + 1;
                if (next >= args.Length)
                {
                    return null;
                }

                index = next;
                return args[next];
            }
        }

        /// <summary>
        /// Build description as sent by the server; the download uses DownloadUrl, FileSize and
        /// VersionKey. The string defaults stay in place when a JSON field is missing.
        /// </summary>
        private sealed class BuildInfo
        {
            public string DownloadUrl { get; set; } = string.Empty;
            public long FileSize { get; set; }
            public string FileName { get; set; } = string.Empty;
            public string Runtime { get; set; }
            public string VersionKey { get; set; } = string.Empty;
            public long FileId { get; set; }
            public long PostId { get; set; }
            public string Title { get; set; }
            public DateTime CreatedAt { get; set; }
        }

        /// <summary>
        /// One hop of a patch chain, from FromVersionKey to TargetVersionKey; ApplyPatchChain turns
        /// each step into a BuildInfo for downloading.
        /// </summary>
        private sealed class PatchStepInfo
        {
            public string FromVersionKey { get; set; } = string.Empty;
            public string TargetVersionKey { get; set; } = string.Empty;
            public string DownloadUrl { get; set; } = string.Empty;
            public long FileSize { get; set; }
            public string FileName { get; set; } = string.Empty;
            public string Runtime { get; set; }
        }

        /// <summary>
        /// Reply of the patch-chain request. Success=false counts as a failed request, and UpToDate
        /// ends the run early unless --force is given.
        /// </summary>
        private sealed class UpdatePlanResponse
        {
            public bool Success { get; set; }
            public string Strategy { get; set; }
            public bool UpToDate { get; set; }
            public string Reason { get; set; }
            public string LatestVersionKey { get; set; }
            public BuildInfo LatestBuild { get; set; }
            public PatchStepInfo[] Steps { get; set; }
        }

        /// <summary>
        /// Contents of patch.manifest.json; DeleteFiles holds paths relative to the install folder.
        /// </summary>
        private sealed class PatchPackageManifest
        {
            public string[] DeleteFiles { get; set; }
        }

        /// <summary>
        /// Settings read from client.cfg; any of them may be null.
        /// </summary>
        private sealed class ClientConfig
        {
            public string UpdateBaseUrl { get; set; }
            public string Host { get; set; }
            public string ApiKey { get; set; }
            public string DeviceId { get; set; }
            public string MacAddress { get; set; }
        }

        /// <summary>
        /// Persisted in update.state.json. A missing or unreadable file gives both versions as
        /// null, which makes the next plan request omit fromVersionKey.
        /// </summary>
        private sealed class UpdateState
        {
            public string LastAppliedVersion { get; set; }
            public string PendingVersion { get; set; }

            public static UpdateState Load(string path)
            {
                try
                {
                    if (!File.Exists(path))
                    {
                        return new UpdateState();
                    }

                    JavaScriptSerializer serializer = new JavaScriptSerializer();
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    return serializer.Deserialize<UpdateState>(json) ?? new UpdateState();
                }
                catch
                {
                    return new UpdateState();
                }
            }

            public void Save(string path)
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(this);
                // Written as UTF-8 with a byte-order mark. Unlike Load, Save lets its exceptions
                // reach the caller.
                File.WriteAllText(path, json, new UTF8Encoding(true));
            }
        }

        private sealed class UpdaterLogger
        {
            private readonly string _logPath;
            private readonly object _sync = new object();

            public UpdaterLogger(string baseDir)
            {
                string logDir = Path.Combine(baseDir, "logs");
                Directory.CreateDirectory(logDir);
                _logPath = Path.Combine(logDir, "updater.log");
            }

            public void Write(string message)
            {
                // Local time with milliseconds, formatted with the invariant culture so the layout
                // does not depend on system settings.
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message;
                // The lock keeps lines whole when several threads in this process write at the
                // same time.
                lock (_sync)
                {
                    File.AppendAllText(_logPath, line + Environment.NewLine, new UTF8Encoding(true));
                }

                UpdateProgressUi.AppendDetail(line);
            }
        }
    }
}
