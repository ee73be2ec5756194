/*
 * Plays spoken mp3 alerts at fixed local clock times for several recurring events. A 250 ms
 * DispatcherTimer compares the clock with hard-coded schedules, gated by flags in the live
 * AppConfig `_cfg`. The sound is played from the voice-pack folder through NAudio, one clip at a
 * time. `_cfg` is filled from the view model by PullUIToConfig and written to config.json by
 * SaveConfig; auto-save is suppressed while loading. On Loaded, a splash window runs an update
 * check. An accepted update downloads a ZIP, checks its SHA-256, extracts it, then starts a batch
 * script that copies the files over the app and relaunches it before this process shuts down.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using bralevex.Services;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Windows.Media;

namespace bralevex
{
    public partial class MainWindow : Window
    {
        // =========================
        // API 설정
        // =========================
        private const string API_BASE_URL = "https://api.alerts.example";
        /// <summary>
        /// Sent as the channel query parameter of the update check, so the server can answer per
        /// release channel.
        /// </summary>
        private const string RELEASE_CHANNEL = "stable";
        private readonly ApiService _api;
        private void OnlyNumber_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Rejects the whole typed text if any character is outside ASCII '0'-'9'. For example,
            // "7" passes while "a" or a full-width digit sets Handled and is dropped.
            e.Handled = e.Text.Any(ch => ch < '0' || ch > '9');
        }

        // 시/분 입력칸 → AggroHHMM (적용/저장/자동저장이 읽는 값)
        private void AggroText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Joins the two boxes as typed, with no padding or validation. Callers check the
            // result with TryParseHHMM before using it as a time.
            _vm.AggroHHMM = AggroHourText.Text + ":" + AggroMinText.Text;
        }

        // =========================
        // 타이밍 상수
        // =========================
        private static readonly int HOUR_ALERT_BEFORE_SECONDS = 5;
        /// <summary>
        /// Tick reads only indexes 0 and 1, so this must keep at least two entries; a third would
        /// be ignored.
        /// </summary>
        private static readonly int[] SHUGO_MINUTES = { 15, 45 };
        /// <summary>
        /// (minute, second) pairs matched exactly, so the close-soon alert sounds at xx:17:15 and
        /// xx:47:15.
        /// </summary>
        private static readonly (int min, int sec)[] SHUGO_CLOSE_SOON_TIMES = { (17, 15), (47, 15) };

        /// <summary>
        /// Combined in Tick as 22:00 minus NAHMA_ALERT_BEFORE_MIN, which gives an alert at 21:55 on
        /// Saturday and Sunday.
        /// </summary>
        private static readonly int NAHMA_HOUR = 22;
        private static readonly int NAHMA_MINUTE = 0;
        private static readonly int NAHMA_ALERT_BEFORE_MIN = 5;

        /// <summary>
        /// Event start hours; IsRiftAlertHour moves each to the hour before, and Tick fires at
        /// minute 55 of that hour (e.g. 2 → 01:55).
        /// </summary>
        private static readonly int[] RIFT_OPEN_HOURS = { 2, 5, 8, 11, 14, 17, 20, 23 };
        private static readonly int RIFT_ALERT_BEFORE_MIN = 5;

        /// <summary>
        /// Days on which the resonance alerts run. Tick pairs them with hour 20 and minutes
        /// 60-30=30 and 60-5=55, so the offsets must stay under 60.
        /// </summary>
        private static readonly DayOfWeek[] RES_DAYS = { DayOfWeek.Tuesday, DayOfWeek.Thursday, DayOfWeek.Saturday };
        private static readonly int RES_ALERT_30_MIN = 30;
        private static readonly int RES_ALERT_5_MIN = 5;

        // =========================
        // 상태
        // =========================
        private readonly ViewModel _vm = new ViewModel();

        /// <summary>
        /// Its BaseAddress is set in the constructor; the update check uses a relative path, while
        /// the download uses the server-supplied URL as given.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Handed to the ApiService built in the constructor.
        /// </summary>
        private readonly TokenStore _tokenStore = new TokenStore();
        private readonly CredentialStore _credStore = new CredentialStore();

        /// <summary>
        /// Live settings read on every tick; replaced wholesale by LoadConfigToUI and updated in
        /// place by PullUIToConfig.
        /// </summary>
        private AppConfig _cfg = new AppConfig();

        private DispatcherTimer _tick;
        /// <summary>
        /// Alert key → time it last fired. The timer ticks about four times per second, so this
        /// lets FireOnceAsync play each key at most once per clock second.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastFired = new();
        /// <summary>
        /// Allows one playback at a time; an alert that comes due while another clip is playing
        /// waits for it instead of overlapping.
        /// </summary>
        private readonly SemaphoreSlim _playLock = new SemaphoreSlim(1, 1);

        private readonly string _baseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// config.json lives beside the executable, not in a per-user folder.
        /// </summary>
        private string _configPath => Path.Combine(_baseDir, "config.json");

        /// <summary>
        /// Every file named in `_map` is looked up in this single folder.
        /// </summary>
        private string _voiceDir => Path.Combine(_baseDir, "voicepacks", "ko-default", "system");

        // 키 → mp3 파일명
        private readonly Dictionary<string, string> _map = new()
{
    { "hour_5sec",          "hour_5sec.mp3" },
    { "kaira_time",         "kaira_time.mp3" },
    { "shugo_start",        "shugo_start.mp3" },
    { "shugo_close_soon",   "shugo_close_soon.mp3" },
    { "nahma_soon",         "nahma_soon.mp3" },
    { "rift_soon",          "rift_soon.mp3" },
    { "res_pre30",          "res_pre30.mp3" },
    { "res_pre5",           "res_pre5.mp3" },
    { "aggro_time",         "aggro_time.mp3" }
};
        // =========================
        // Tray
        // =========================
        private Forms.NotifyIcon? _tray;
        /// <summary>
        /// OnClosing lets the window really close only when this is true; the tray Exit item and
        /// the update hand-off set it first.
        /// </summary>
        private bool _realExit = false;

        // config 자동 저장 제어
        private bool _loading = false;

        /// <summary>
        /// Order matters here. The HTTP base address is set before any request is made. Config is
        /// loaded into the view model before HookAutoSave subscribes, so loading does not save. The
        /// timer is not started here; StartupFlowAsync starts it after the update check.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = _vm;

            // 버전 표시
            _vm.AppVersionText = "버전 " + GetCurrentVersionString();

            // An environment variable named by ApiService.BaseUrlVariable overrides the built-in
            // base URL; a malformed value makes the Uri constructor throw and the window fails to
            // construct.
            _http.BaseAddress = new Uri(Environment.GetEnvironmentVariable(ApiService.BaseUrlVariable) ?? API_BASE_URL);
            _http.DefaultRequestHeaders.Accept.Clear();
            _http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            _api = new ApiService(_tokenStore);

            // 알림은 정확한 초로 판정하므로 1초보다 촘촘히 돌려 밀린 타이머가 초를 건너뛰지 않게 한다
            _tick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _tick.Tick += Tick;

            InitTray();
            LoadConfigToUI();
            HookAutoSave();

            UpdateNow();

            // The update check waits until the window is loaded because it drives a splash window
            // and message boxes.
            Loaded += async (_, __) =>
            {
                await StartupFlowAsync();
            };
        }
        private async Task StartupFlowAsync()
        {
            try
            {
                var splash = new SplashWindow();
                splash.Show();

                splash.SetStatus("업데이트 확인중.");
                splash.SetDetail("");
                splash.SetProgress(null);

                // Started before the check so the two run together, and the splash stays up at
                // least 350 ms even when the check returns at once.
                var minDelay = Task.Delay(350);

                try
                {
                    // Any exception from the check, such as a network failure, is shown on the
                    // splash and startup continues.
                    await CheckForUpdateOnStartupAsync(
                        setStatus: s => splash.SetStatus(s),
                        setDetail: s => splash.SetDetail(s),
                        setProgress01: p => splash.SetProgress(p)
                    );
                }
                catch (Exception ex)
                {
                    splash.SetStatus("업데이트 확인 실패(무시하고 진행)");
                    splash.SetDetail(ex.Message);
                }

                await minDelay;

                splash.Close();

                // The window is shown and alerts start only after the check finishes. No alert can
                // fire behind the splash or during an update that ends in shutdown.
                this.IsEnabled = true;
                this.WindowState = WindowState.Normal;
                this.Show();
                this.Activate();

                _tick.Start();
                _vm.StatusText = "실행 중";
            }
            catch (Exception ex)
            {
                // Outer failure path: the window is still shown and enabled, but the timer is not
                // started, so the user must press Start.
                MessageBox.Show("StartupFlow 오류:\n\n" + ex, "bralevex", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                this.WindowState = WindowState.Normal;
                this.Show();
                this.Activate();
                _vm.StatusText = "시작 실패(에러 확인)";
            }
        }

        // exe 버전 문자열 얻기
        private static string GetCurrentVersionString()
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            if (v != null) return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
            return "0.0.0.0";
        }

        // 서버와 비교해서 업데이트 있으면 즉시 업데이트
        private async Task CheckForUpdateOnStartupAsync(
    Action<string>? setStatus = null,
    Action<string>? setDetail = null,
    Action<double?>? setProgress01 = null)
        {
            var current = GetCurrentVersionString();

            var url =
                "/api/app/check" +
                "?current=" + Uri.EscapeDataString(current) +
                "&channel=" + Uri.EscapeDataString(RELEASE_CHANNEL);

            // 체크 단계
            setStatus?.Invoke("업데이트 확인중.");
            setDetail?.Invoke("");
            setProgress01?.Invoke(null); // indeterminate

            using var res = await _http.GetAsync(url);
            // A non-success status ends the check quietly. Exceptions from the request itself are
            // left for StartupFlowAsync to catch.
            if (!res.IsSuccessStatusCode) return;

            var json = await res.Content.ReadAsStringAsync();
            // Case-insensitive matching lets camelCase JSON fields bind to the PascalCase
            // properties of AppCheckResponse.
            var data = JsonSerializer.Deserialize<AppCheckResponse>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
            );
            if (data == null) return;

            // Either flag is enough to offer the update. When neither is set, nothing is shown.
            if (!(data.UpdateRequired || data.HasRelease)) return;

            var latest = string.IsNullOrWhiteSpace(data.LatestVersion) ? "(알수없음)" : data.LatestVersion;
            var notes = string.IsNullOrWhiteSpace(data.Notes) ? "" : "\n\n" + data.Notes;

            var msg =
                $"업데이트 필요\n\n" +
                $"현재: {current}\n" +
                $"최신: {latest}" +
                $"{notes}";

            // A mandatory update only offers OK and then proceeds; otherwise the user may decline
            // with No.
            if (data.Mandatory)
            {
                MessageBox.Show(msg + "\n\n지금 업데이트를 진행합니다.", "업데이트 필수", MessageBoxButton.OK, MessageBoxImage.Information);
                await RunUpdateAsync(data, setStatus, setDetail, setProgress01);
                return;
            }

            var ask = MessageBox.Show(msg + "\n\n지금 업데이트할까요?", "업데이트", MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (ask == MessageBoxResult.Yes)
                await RunUpdateAsync(data, setStatus, setDetail, setProgress01);
        }
        private async Task RunUpdateAsync(
    AppCheckResponse data,
    Action<string>? setStatus = null,
    Action<string>? setDetail = null,
    Action<double?>? setProgress01 = null)
        {
            // Every failure below is caught and reported in a message box. The app keeps running
            // unless the flow reaches the Shutdown call at the end.
            try
            {
                var downloadUrl = data.DownloadUrl;
                // Both the URL and the expected hash are required; if either is blank, the update
                // is abandoned before anything is downloaded.
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    MessageBox.Show("다운로드 URL이 비어있습니다. 서버 설정을 확인하세요.", "업데이트", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                var expectedSha256 = (data.Sha256 ?? "").Trim();
                if (string.IsNullOrWhiteSpace(expectedSha256))
                {
                    MessageBox.Show("업데이트 파일 해시(SHA-256)가 비어있습니다. 서버 설정을 확인하세요.", "업데이트", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // 다운로드 진행 상태 표시
                setStatus?.Invoke("업데이트 다운로드중...");
                setDetail?.Invoke("");
                setProgress01?.Invoke(0);

                // 임시 폴더
                var tempRoot = Path.Combine(Path.GetTempPath(), "bralevex_update");
                // A fixed temp folder reused across runs, holding the ZIP, the staging folder and
                // the batch file.
                Directory.CreateDirectory(tempRoot);

                // The version string becomes part of file names and of batch text. Characters
                // other than letters, digits, '.', '-' and '_' are stripped, so "v1.2/3" becomes
                // "v1.23". An empty result falls back to a timestamp.
                var latest = string.IsNullOrWhiteSpace(data.LatestVersion)
                    ? DateTime.Now.ToString("yyyyMMddHHmmss")
                    : data.LatestVersion;

                // 파일명/배치에 들어가므로 안전한 문자만 남김
                latest = new string(latest.Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_').ToArray());
                if (latest.Length == 0)
                    latest = DateTime.Now.ToString("yyyyMMddHHmmss");

                var zipPath = Path.Combine(tempRoot, $"bralevex_{latest}.zip");

                // ZIP 다운로드 (ResponseHeadersRead로 스트리밍)
                using (var resp = await _http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                {
                    // ResponseHeadersRead lets the body stream to disk in 128 KB chunks instead of
                    // being buffered in memory. A non-2xx status throws into the catch below.
                    resp.EnsureSuccessStatusCode();

                    // Without a Content-Length the progress bar stays indeterminate and only the
                    // downloaded size is shown.
                    var total = resp.Content.Headers.ContentLength; // null일 수 있음
                    using var inStream = await resp.Content.ReadAsStreamAsync();
                    using var outStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);

                    var buffer = new byte[128 * 1024];
                    long readSum = 0;

                    while (true)
                    {
                        int read = await inStream.ReadAsync(buffer, 0, buffer.Length);
                        if (read <= 0) break;

                        await outStream.WriteAsync(buffer, 0, read);
                        readSum += read;

                        // 진행률(길이 있으면 실제, 없으면 indeterminate)
                        if (total.HasValue && total.Value > 0)
                        {
                            // Example: 5 MB read of 20 MB gives 0.25. The clamp keeps the value at
                            // 1.0 if the server sends more than it declared.
                            var p = Math.Max(0, Math.Min(1.0, (double)readSum / total.Value));
                            setProgress01?.Invoke(p);
                            // Integer division truncates, so 1.9 MB reads as "1MB".
                            setDetail?.Invoke($"{readSum / 1024 / 1024}MB / {total.Value / 1024 / 1024}MB");
                        }
                        else
                        {
                            setProgress01?.Invoke(null);
                            setDetail?.Invoke($"{readSum / 1024 / 1024}MB");
                        }
                    }
                }

                // 다운로드한 ZIP의 SHA-256 확인
                string actualSha256;
                // The write stream was closed by the end of the previous using block, so the whole
                // file is hashed.
                using (var hashStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    actualSha256 = Convert.ToHexString(await SHA256.HashDataAsync(hashStream));
                }

                // Convert.ToHexString yields uppercase hex, so the comparison ignores case to
                // accept a lowercase hash from the server. On a mismatch the file is deleted and
                // nothing is installed.
                if (!string.Equals(actualSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    // A failed delete is ignored; the mismatch message is still shown.
                    try { File.Delete(zipPath); } catch { }
                    MessageBox.Show("업데이트 파일의 SHA-256 값이 일치하지 않습니다.\n업데이트를 중단합니다.", "업데이트", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                setStatus?.Invoke("업데이트 압축 해제중.");
                setDetail?.Invoke("");
                setProgress01?.Invoke(null);

                // 압축 해제 폴더
                var stageDir = Path.Combine(tempRoot, "stage_" + latest);
                // Leftovers from an earlier run with the same version are removed so stale files
                // are not copied.
                if (Directory.Exists(stageDir))
                    Directory.Delete(stageDir, true);

                Directory.CreateDirectory(stageDir);

                System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, stageDir, true);

                // exe가 stage 루트에 있는지 확인(압축 구조에 따라 폴더 밑에 있을 수 있음)
                if (!File.Exists(Path.Combine(stageDir, "bralevex.exe")))
                {
                    var found = Directory.GetFiles(stageDir, "bralevex.exe", SearchOption.AllDirectories).FirstOrDefault();
                    if (string.IsNullOrWhiteSpace(found))
                    {
                        MessageBox.Show("업데이트 ZIP 안에서 bralevex.exe를 찾지 못했습니다.\n(압축 구조를 확인하세요)", "업데이트", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    stageDir = Path.GetDirectoryName(found)!;
                }

                // 적용 배치 생성
                setStatus?.Invoke("업데이트 적용중...");
                setDetail?.Invoke("잠시만요...");
                setProgress01?.Invoke(null);

                // The trailing backslash is trimmed because the batch appends its own "\" to
                // APPDIR.
                var appDir = AppContext.BaseDirectory.TrimEnd('\\');
                var exePath = Environment.ProcessPath ?? Path.Combine(appDir, "bralevex.exe");

                var batPath = Path.Combine(tempRoot, "apply_" + latest + ".bat");

                // Switches cmd to UTF-8 for non-ASCII paths, then waits one second for this
                // process to exit. It copies the staging tree over the app folder (/E subfolders,
                // /Y overwrite, /I treat target as folder), starts the executable again and
                // deletes itself.
                var bat = $@"
@echo off
chcp 65001 >nul
setlocal
set ""APPDIR={appDir}""
set ""STAGEDIR={stageDir}""
set ""EXE={exePath}""

timeout /t 1 /nobreak >nul

REM 파일 복사(하위 포함) - 필요한 파일이 있으면 같이 교체됨
xcopy ""%STAGEDIR%\*"" ""%APPDIR%\"" /E /Y /I >nul

REM 재실행
start """" ""%EXE%"" 

REM 자가삭제
del ""%~f0"" >nul 2>&1
endlocal
";
                File.WriteAllText(batPath, bat, Encoding.UTF8);

                // "/c" followed by the quoted path runs the batch in a hidden console; it is
                // started and not awaited.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/c \"\"" + batPath + "\"\"",
                    WorkingDirectory = tempRoot,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                Process.Start(psi);

                // 트레이 종료
                _realExit = true;
                _tray?.Dispose();
                _tray = null;

                System.Windows.Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("업데이트 실패:\n\n" + ex.Message, "업데이트", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // =========================
        // Tick (0.25초, 같은 초에는 FireOnceAsync가 한 번만 울림)
        // =========================
        private async void Tick(object? sender, EventArgs e)
        {
            // Captured once so every rule in this tick sees the same instant.
            var now = DateTime.Now;

            // Rules are checked in priority order and each match returns, so at most one alert
            // plays per tick. Example: an aggro time of 14:15 coincides with shugo_start. Shugo
            // wins, and every later tick in that second matches shugo again, hits the dedup and
            // returns, so aggro is skipped for that day's 14:15.
            try
            {
                UpdateNow();

                // 1) 정시 5초 전: hour_5sec
                if (_cfg.HourEnabled && now.Minute == 59 && now.Second == (60 - HOUR_ALERT_BEFORE_SECONDS))
                {
                    await FireOnceAsync("hour_5sec", now);
                    return;
                }

                // 2) 카이라 시작 시간: kaira_time (매시 57분)
                if (_cfg.KairaEnabled && now.Second == 0 && now.Minute == 57)
                {
                    await FireOnceAsync("kaira_time", now);
                    return;
                }

                // 3) 수호전 시작: shugo_start (매시 15분 / 45분)
                if (_cfg.ShugoEnabled)
                {
                    // 15분/45분 정시
                    if (now.Second == 0)
                    {
                        // Compared only at second 0, so it fires at xx:15:00 and xx:45:00.
                        if (now.Minute == SHUGO_MINUTES[0] || now.Minute == SHUGO_MINUTES[1])
                        {
                            await FireOnceAsync("shugo_start", now);
                            return;
                        }
                    }

                    // 3-2) 수호전 잠시 뒤 종료(약1분 30초): shugo_close_soon (매시 17분15초 / 47분15초)
                    foreach (var t in SHUGO_CLOSE_SOON_TIMES)
                    {
                        if (now.Minute == t.min && now.Second == t.sec)
                        {
                            await FireOnceAsync("shugo_close_soon", now);
                            return;
                        }
                    }
                }

                // 4) 나흐마 5분 전: nahma_soon (토/일 21:55)
                if (_cfg.NahmaEnabled && now.Second == 0)
                {
                    var isSat = now.DayOfWeek == DayOfWeek.Saturday;
                    var isSun = now.DayOfWeek == DayOfWeek.Sunday;

                    if (isSat || isSun)
                    {
                        // 22:00 minus 5 minutes gives 21:55; only hours and minutes are compared,
                        // as second 0 is already required.
                        var targetTime = new TimeSpan(NAHMA_HOUR, NAHMA_MINUTE, 0).Add(TimeSpan.FromMinutes(-NAHMA_ALERT_BEFORE_MIN)); // 22:00 - 5분
                        var nowTime = now.TimeOfDay;
                        if (nowTime.Hours == targetTime.Hours && nowTime.Minutes == targetTime.Minutes)
                        {
                            await FireOnceAsync("nahma_soon", now);
                            return;
                        }
                    }
                }

                // 5) 균열 5분 전: rift_soon
                if (_cfg.RiftEnabled && now.Minute == (60 - RIFT_ALERT_BEFORE_MIN) && now.Second == 0)
                {
                    if (IsRiftAlertHour(now.Hour))
                    {
                        await FireOnceAsync("rift_soon", now);
                        return;
                    }
                }

                // 6) 원정대 교단을 공명하라 30분/5분 전 (화/목/토 20:30/20:55)
                if (_cfg.ResonanceEnabled && now.Second == 0 && IsResonanceDay(now.DayOfWeek))
                {
                    // Both checks are pinned to hour 20: 60-30 gives 20:30 and 60-5 gives 20:55.
                    if (now.Hour == 20 && now.Minute == (60 - RES_ALERT_30_MIN))
                    {
                        await FireOnceAsync("res_pre30", now);
                        return;
                    }
                    if (now.Hour == 20 && now.Minute == (60 - RES_ALERT_5_MIN))
                    {
                        await FireOnceAsync("res_pre5", now);
                        return;
                    }
                }

                // 7) 아그로 기준시간 반복(12시간): aggro_time
                if (_cfg.AggroEnabled &&
                    _cfg.AggroBaseHHMM != null &&
                    now.Second == 0 &&
                    TryParseHHMM(_cfg.AggroBaseHHMM, out var aggroBase))
                {
                    if (IsAggroTimeNow(now, aggroBase))
                    {
                        await FireOnceAsync("aggro_time", now);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors only update the status line; the timer keeps ticking.
                _vm.StatusText = "오류: " + ex.Message;
            }
        }

        // =========================
        // 유틸
        // =========================
        private void UpdateNow()
        {
            _vm.NowText = $"현재시간: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        }

        private async Task FireOnceAsync(string key, DateTime now)
        {
            // `_lastFired` is recorded before playback is awaited. Ticks that arrive during the
            // same second while the clip is still playing see the entry and return.
            if (_lastFired.TryGetValue(key, out var last) && SameSecond(last, now))
                return;

            _lastFired[key] = now;

            _vm.LastFireText = $"마지막 재생: {key} @ {now:HH:mm:ss}";

            await PlayByKeyAsync(key);
        }

        private static bool SameSecond(DateTime a, DateTime b)
        {
            // Compares calendar fields and ignores sub-second parts. 10:00:00.100 and 10:00:00.850
            // count as the same second, while 10:00:00.900 and 10:00:01.000 do not.
            return a.Year == b.Year && a.Month == b.Month && a.Day == b.Day &&
                   a.Hour == b.Hour && a.Minute == b.Minute && a.Second == b.Second;
        }


        private async Task PlayByKeyAsync(string key)
        {
            // A missing mapping or file returns before the lock is taken; a missing file also
            // raises a message box.
            if (!_map.TryGetValue(key, out var fileName))
            {
                _vm.StatusText = "mp3 키 매핑 없음: " + key;
                return;
            }

            var path = Path.Combine(_voiceDir, fileName);
            if (!File.Exists(path))
            {
                _vm.StatusText = "mp3 파일 없음: " + path;
                MessageBox.Show("mp3 파일이 없어요:\n" + path + "\n\nvoicepacks\\ko-default\\system 폴더에 파일이 있어야 해.");
                return;
            }

            // Callers queue here, so clips play one after another in arrival order of WaitAsync.
            await _playLock.WaitAsync();
            try
            {
                _vm.StatusText = "재생: " + fileName;

                // 재생 블로킹 방지(UI 안 멈추게)
                await Task.Run(() =>
                {
                    using var reader = new AudioFileReader(path);
                    using var output = new WaveOutEvent();
                    output.Init(reader);
                    output.Play();

                    while (output.PlaybackState == PlaybackState.Playing)
                        Thread.Sleep(50);
                });
            }
            finally
            {
                _playLock.Release();
            }
        }

        // =========================
        // 설정 로드/저장
        // =========================
        private void LoadConfigToUI()
        {
            // While `_loading` is true, the auto-save handler ignores the view-model changes made
            // below. The finally clears it even if loading throws.
            _loading = true;
            try
            {
                _cfg = ReadConfig();

                _vm.HourEnabled = _cfg.HourEnabled;
                _vm.KairaEnabled = _cfg.KairaEnabled;
                _vm.ShugoEnabled = _cfg.ShugoEnabled;
                _vm.NahmaEnabled = _cfg.NahmaEnabled;
                _vm.RiftEnabled = _cfg.RiftEnabled;
                _vm.ResonanceEnabled = _cfg.ResonanceEnabled;

                _vm.AggroEnabled = _cfg.AggroEnabled;
                _vm.AggroHHMM = _cfg.AggroBaseHHMM ?? "00:00";
                // Example: "21:30" fills the boxes with "21" and "30"; a value with no colon
                // leaves the minute box empty. Each box change passes through
                // AggroText_TextChanged, which rebuilds AggroHHMM from both boxes.
                var hhmm = _vm.AggroHHMM.Split(':');
                AggroHourText.Text = hhmm[0];
                AggroMinText.Text = hhmm.Length > 1 ? hhmm[1] : "";
                _vm.AggroStatus = _vm.AggroEnabled ? ("기준 " + _vm.AggroHHMM + " / 12시간 반복") : "";

                _vm.StatusText = "설정 로드 완료";
            }
            finally
            {
                _loading = false;
            }
        }

        private void PullUIToConfig()
        {
            // Copies every flag from the view model into the live `_cfg` that Tick reads.
            _cfg.HourEnabled = _vm.HourEnabled;
            _cfg.KairaEnabled = _vm.KairaEnabled;
            _cfg.ShugoEnabled = _vm.ShugoEnabled;
            _cfg.NahmaEnabled = _vm.NahmaEnabled;
            _cfg.RiftEnabled = _vm.RiftEnabled;
            _cfg.ResonanceEnabled = _vm.ResonanceEnabled;

            _cfg.AggroEnabled = _vm.AggroEnabled;
            // The trimmed string is stored even when it fails to parse. The early return below
            // only skips the status update, so callers still save it.
            _cfg.AggroBaseHHMM = (_vm.AggroHHMM ?? "").Trim();

            // AggroEnabled가 켜져 있다면 시간 파싱 검증
            if (_cfg.AggroEnabled)
            {
                if (!TryParseHHMM(_cfg.AggroBaseHHMM ?? "", out _))
                {
                    _vm.AggroStatus = "시간 형식 오류: HH:MM";
                    return;
                }
            }

            _vm.AggroStatus = _cfg.AggroEnabled ? ("기준 " + _cfg.AggroBaseHHMM + " / 12시간 반복") : "";
        }

        private AppConfig ReadConfig()
        {
            try
            {
                // A missing file is replaced by a default config written to disk.
                if (!File.Exists(_configPath))
                {
                    var cfg = new AppConfig();
                    WriteConfig(cfg);
                    return cfg;
                }

                var json = File.ReadAllText(_configPath);
                // Properties absent from the JSON keep their AppConfig initializer values; a JSON
                // null yields a fresh default.
                return JsonSerializer.Deserialize<AppConfig>(json) ?? new AppConfig();
            }
            catch
            {
                // Any read or parse failure also falls back to defaults and overwrites the
                // existing file with them.
                var cfg = new AppConfig();
                WriteConfig(cfg);
                return cfg;
            }
        }

        /// <summary>
        /// Returns false instead of throwing so callers can choose their own success message.
        /// </summary>
        private bool SaveConfig()
        {
            try
            {
                WriteConfig(_cfg);
                _vm.StatusText = "설정 자동 저장됨";
                return true;
            }
            catch (Exception ex)
            {
                _vm.StatusText = "설정 저장 실패: " + ex.Message;
                return false;
            }
        }

        private void WriteConfig(AppConfig cfg)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(cfg, options);
            File.WriteAllText(_configPath, json);
        }

        private static bool TryParseHHMM(string hhmm, out TimeSpan ts)
        {
            // Requires the exact two-part form with a colon, for example "09:30".
            return TimeSpan.TryParseExact(hhmm, @"hh\:mm", CultureInfo.InvariantCulture, out ts);
        }

        private static bool IsRiftAlertHour(int hourNow)
        {
            foreach (var openHour in RIFT_OPEN_HOURS)
            {
                // Maps an opening hour to the hour before it; + 24 before % 24 turns an opening at
                // 0 into 23 rather than -1.
                var alertHour = (openHour - 1 + 24) % 24;
                if (hourNow == alertHour) return true;
            }
            return false;
        }

        private static bool IsResonanceDay(DayOfWeek d)
        {
            foreach (var x in RES_DAYS)
                if (d == x) return true;
            return false;
        }

        /// <summary>
        /// Fires at the base time and again 12 hours later. Example: base 09:30 matches 09:30 and
        /// 21:30. Base 15:10 gives a target of 27:10, and (int)27.17 % 24 = 3, so the second alert
        /// is 03:10.
        /// </summary>
        private static bool IsAggroTimeNow(DateTime now, TimeSpan baseTime)
        {
            var nowHour = now.Hour;
            var nowMin = now.Minute;

            // 기준시간
            if (nowHour == baseTime.Hours && nowMin == baseTime.Minutes)
                return true;

            // 기준 + 12시간 (12시간 넘어가면 다음날로)
            var target = baseTime.Add(TimeSpan.FromHours(12));
            // The cast binds before %, so whole hours are taken first and then wrapped into 0–23.
            var targetHour = (int)target.TotalHours % 24;
            var targetMin = target.Minutes;

            return nowHour == targetHour && nowMin == targetMin;
        }

        // =========================
        // Tray 동작
        // =========================
        private void InitTray()
        {
            // The icon is taken from the running assembly file, so the tray shows the app's own
            // icon.
            _tray = new Forms.NotifyIcon
            {
                Text = "bralevex",
                Visible = true,
                Icon = Drawing.Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location)
            };

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("열기", null, (_, __) => ShowFromTray());
            menu.Items.Add(new Forms.ToolStripSeparator());
            menu.Items.Add("종료", null, (_, __) => ExitFromTray());

            _tray.ContextMenuStrip = menu;
            _tray.DoubleClick += (_, __) => ShowFromTray();
        }

        private void ShowFromTray()
        {
            // The tray handlers come from Windows Forms, so window calls are routed through this
            // window's dispatcher.
            Dispatcher.Invoke(() =>
            {
                Show();
                WindowState = WindowState.Normal;
                Activate();
            });
        }

        private void ExitFromTray()
        {
            Dispatcher.Invoke(() =>
            {
                // Set before Shutdown so OnClosing lets the window close instead of hiding it.
                _realExit = true;
                _tray?.Dispose();
                _tray = null;
                System.Windows.Application.Current.Shutdown();
            });
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            base.OnClosing(e);

            if (_realExit)
                return;

            // Without `_realExit` a close request is cancelled and the window only hides, so the
            // timer keeps running in the tray.
            e.Cancel = true;
            Hide();
            _vm.StatusText = "트레이로 최소화됨 (우측 하단 아이콘 더블클릭: 열기)";
        }

        private void HookAutoSave()
        {
            // Only the enable flags trigger an immediate pull and save. Aggro time edits are saved
            // only by Save or Apply, or by a later flag change.
            _vm.PropertyChanged += (_, e) =>
            {
                if (_loading) return;

                switch (e.PropertyName)
                {
                    case nameof(ViewModel.HourEnabled):
                    case nameof(ViewModel.RiftEnabled):
                    case nameof(ViewModel.KairaEnabled):
                    case nameof(ViewModel.ShugoEnabled):
                    case nameof(ViewModel.NahmaEnabled):
                    case nameof(ViewModel.AggroEnabled):
                    case nameof(ViewModel.ResonanceEnabled):
                        PullUIToConfig();
                        SaveConfig();
                        break;
                }
            };
        }

        // =========================
        // 버튼들
        // =========================
        private void Start_Click(object sender, RoutedEventArgs e)
        {
            // Stopping and restarting keeps `_lastFired`, so a restart within the same second does
            // not replay an alert.
            _tick.Start();
            _vm.StatusText = "실행 중";
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            _tick.Stop();
            _vm.StatusText = "정지 상태";
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            PullUIToConfig();
            // On success this overwrites SaveConfig's own status message.
            if (SaveConfig())
                _vm.StatusText = "설정 저장 완료";
        }

        private void ApplyAggro_Click(object sender, RoutedEventArgs e)
        {
            // Validates before anything is applied. An invalid time is rejected with a message and
            // neither `_cfg` nor the file changes.
            var hhmm = (_vm.AggroHHMM ?? "").Trim();
            if (!TryParseHHMM(hhmm, out _))
            {
                System.Windows.MessageBox.Show("아그로 시간 형식은 HH:MM 입니다.\n예) 09:30", "bralevex");
                return;
            }
            _vm.AggroStatus = "기준 " + hhmm + " / 12시간 반복";
            _vm.StatusText = "아그로 기준시간 적용됨";
            PullUIToConfig();
            SaveConfig();
        }

        private void OpenNotice_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the page in the default browser through shell execution; a failure only
                // updates the status line.
                var url = "https://aion2.plaync.com/ko-kr/board/notice/list";
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _vm.StatusText = "공지 열기 실패: " + ex.Message;
            }
        }

        /// <summary>
        /// Deserialized from the update-check JSON. The string defaults keep absent fields empty
        /// rather than null, and CurrentVersion is not read by this code.
        /// </summary>
        private sealed class AppCheckResponse
        {
            public bool UpdateRequired { get; set; }
            public bool Mandatory { get; set; }
            public bool HasRelease { get; set; }
            public string LatestVersion { get; set; } = "";
            public string CurrentVersion { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string Sha256 { get; set; } = "";
            public string Notes { get; set; } = "";
        }
    }
}
