/*
 * Installs an update in two steps. DownloadAndStageZipAsync downloads a zip, checks its SHA-256
 * against an expected hex string and extracts it into a per-version folder under the temp
 * directory. LaunchSelfUpdateAndExit then writes and starts a batch script that waits until this
 * process's id is gone, copies the staged files over the install folder and starts the exe again.
 * The caller must shut the app down after the second step, because the script waits in a loop
 * until that happens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace bralevex
{
    /// <summary>
    /// 업데이트 관련 유틸(서버에 구현한 엔드포인트 기준)
    /// - GET /api/app/check?current=...&channel=... 는 APIService에서 이미 제공
    /// - 다운로드/해제/교체(자기 자신 실행파일 교체) 헬퍼는 여기에 제공 (프로젝트에서 호출해서 사용)
    /// </summary>
    public static class UpdateService
    {
        /// <summary>
        /// StageDir is the extracted folder to hand to LaunchSelfUpdateAndExit; Version is the
        /// sanitized folder name, not the raw version string.
        /// </summary>
        public sealed class StageResult
        {
            public string StageDir { get; init; } = "";
            public string? Version { get; init; }
        }

        /// <summary>
        /// zip을 다운로드하고 sha256 검증 후(값이 없거나 placeholder면 거부) 지정 디렉터리에 압축 해제한다.
        /// </summary>
        public static async Task<StageResult> DownloadAndStageZipAsync(
            HttpClient http,
            string downloadUrl,
            string expectedSha256,
            string versionForFolder,
            Action<string>? log = null)
        {
            // Both inputs are checked before any disk or network work.
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new InvalidOperationException("downloadUrl 이 비어있습니다.");
            if (string.IsNullOrWhiteSpace(expectedSha256) || LooksLikePlaceholder(expectedSha256))
                throw new InvalidOperationException("SHA256 값이 없어서(또는 placeholder) 검증할 수 없습니다.");

            // 1) 작업 폴더 준비
            var baseDir = Path.Combine(Path.GetTempPath(), "bralevex_update");
            Directory.CreateDirectory(baseDir);

            // A blank version becomes a UTC timestamp in yyyyMMddHHmmss form; otherwise "1.2 beta"
            // becomes "1.2_beta".
            var safeVer = string.IsNullOrWhiteSpace(versionForFolder) ? DateTime.UtcNow.ToString("yyyyMMddHHmmss") : SanitizeFolderName(versionForFolder);
            var workDir = Path.Combine(baseDir, safeVer);
            // A folder left by an earlier attempt at the same version is wiped first; delete
            // errors are ignored, and overwriteFiles on extraction covers any leftovers.
            if (Directory.Exists(workDir))
                TryDeleteDirectory(workDir);
            Directory.CreateDirectory(workDir);

            var zipPath = Path.Combine(workDir, "payload.zip");

            // 2) 다운로드
            log?.Invoke("다운로드 시작: " + downloadUrl);
            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // zip in memory.
            using (var res = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                res.EnsureSuccessStatusCode();
                await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await res.Content.CopyToAsync(fs);
            }
            // The using block has closed the file by here, so hashing reopens a fully written
            // file.
            log?.Invoke("다운로드 완료: " + zipPath);

            // 3) sha256 검증(값은 맨 앞에서 확인)
            log?.Invoke("SHA256 검증 중...");
            var actual = ComputeSha256Hex(zipPath);
            // The expected value is trimmed and compared case-insensitively, so uppercase hex
            // matches the lowercase hex computed here.
            if (!actual.Equals(expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "SHA256 불일치\n" +
                    "기대: " + expectedSha256 + "\n" +
                    "실제: " + actual);
            }
            log?.Invoke("SHA256 검증 OK");

            // 4) zip 해제
            var extractDir = Path.Combine(workDir, "extracted");
            Directory.CreateDirectory(extractDir);

            log?.Invoke("압축 해제 중...");
            ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true);
            log?.Invoke("압축 해제 완료: " + extractDir);

            return new StageResult { StageDir = extractDir, Version = safeVer };
        }

        /// <summary>
        /// 실행 중인 exe를 교체하려면 "자기 자신을 수정" 문제가 생김.
        /// → 배치 파일로 updater를 만들어서:
        ///   1) 현재 프로세스 종료 대기
        ///   2) stagedDir의 파일들을 exe 경로로 복사
        ///   3) 재실행
        /// </summary>
        public static void LaunchSelfUpdateAndExit(string stagedDir, Action<string>? log = null)
        {
            // Starts the script and returns; it does not end the process itself.
            if (string.IsNullOrWhiteSpace(stagedDir) || !Directory.Exists(stagedDir))
                throw new InvalidOperationException("stagedDir 가 없거나 존재하지 않습니다.");

            var exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrWhiteSpace(exePath))
                throw new InvalidOperationException("현재 실행 파일 경로를 찾지 못했습니다.");

            var installDir = Path.GetDirectoryName(exePath)!;
            var pid = Process.GetCurrentProcess().Id;

            // The process id in the name keeps scripts from different runs apart.
            var batPath = Path.Combine(Path.GetTempPath(), $"bralevex_update_{pid}.bat");

            var bat = BuildBat(pid, stagedDir, installDir, exePath);
            // Written without a BOM, because BOM bytes before the first command would break it;
            // the script's code page switch to UTF-8 lets non-ASCII paths read correctly.
            File.WriteAllText(batPath, bat, new UTF8Encoding(false));

            log?.Invoke("업데이터 실행: " + batPath);

            var psi = new ProcessStartInfo
            {
                FileName = batPath,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            Process.Start(psi);

            // 앱 종료는 호출부에서 (Application.Current.Shutdown()) 처리 권장
        }

        /// <summary>
        /// The script polls tasklist about once a second, since ping with two echoes waits roughly
        /// a second. Robocopy exit codes of 8 or more mean failure, which triggers the xcopy
        /// fallback.
        /// </summary>
        private static string BuildBat(int pid, string stagedDir, string installDir, string exePath)
        {
            // robocopy 권장(파일 잠김등 보완). 환경에 따라 실패할 수 있으니 fallback 포함.
            // /E: 하위 포함, /NFL /NDL /NJH /NJS: 로그 최소화, /R:3 /W:1 재시도
            return
$@"@echo off
chcp 65001 >NUL
setlocal enabledelayedexpansion

set PID={pid}
set STAGE={Quote(stagedDir)}
set TARGET={Quote(installDir)}
set EXE={Quote(exePath)}

:WAITLOOP
tasklist /FI ""PID eq %PID%"" 2>NUL | find /I ""%PID%"" >NUL
if not errorlevel 1 (
  ping 127.0.0.1 -n 2 >NUL
  goto WAITLOOP
)

robocopy %STAGE% %TARGET% /E /R:3 /W:1 /NFL /NDL /NJH /NJS >NUL
if errorlevel 8 (
  xcopy %STAGE%\* %TARGET% /E /Y /I >NUL
)

start """" %EXE%

endlocal
";
        }

        /// <summary>
        /// Paths are quoted because they may contain spaces; the quotes stay inside the batch
        /// variables when they expand.
        /// </summary>
        private static string Quote(string s) => "\"" + s + "\"";

        /// <summary>
        /// A real SHA-256 hex string has 64 characters, so anything shorter than 32 after trimming,
        /// or containing the fixed marker text, is treated as having no hash.
        /// </summary>
        private static bool LooksLikePlaceholder(string sha)
        {
            // ZIP_SHA256_PLACEHOLDER 같은 값이 DB에 그대로 들어간 경우(해시 없음으로 보고 거부)
            return sha.Contains("여기에", StringComparison.OrdinalIgnoreCase) || sha.Trim().Length < 32;
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, two per hash byte.
        /// </summary>
        private static string ComputeSha256Hex(string filePath)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(filePath);
            var hash = sha.ComputeHash(fs);

            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
                sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Every invalid file-name character and every space becomes an underscore.
        /// </summary>
        private static string SanitizeFolderName(string s)
        {
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            return s.Replace(" ", "_");
        }

        /// <summary>
        /// Read-only flags are cleared first, because a recursive delete fails on read-only files;
        /// any error is swallowed.
        /// </summary>
        private static void TryDeleteDirectory(string path)
        {
            try
            {
                var di = new DirectoryInfo(path);
                foreach (var file in di.GetFiles("*", SearchOption.AllDirectories))
                {
                    file.IsReadOnly = false;
                }
                di.Delete(recursive: true);
            }
            catch
            {
                // ignore
            }
        }
    }
}
