/*
 * Builds a one-entry release zip in a new temporary folder, reserves a free loopback port, and
 * runs the built stub's dll through dotnet with that port and zip. The constructor then sets
 * ApiService's base-URL variable and blocks until the stub answers, so no test starts before the
 * stub serves requests. Dispose kills the process and deletes the temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using bralevex.Services;

namespace bralevex.Tests
{
    /// <summary>
    /// Starts stubs/api-server (built beside this test project) on a free loopback port with a
    /// small release zip, and points the program's clients at it.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string ReleaseVersion = "1.2.0.0";
        private readonly Process _process;

        public StubServer()
        {
            var releaseDir = Directory.CreateTempSubdirectory("bralevex-release-").FullName;
            ZipPath = Path.Combine(releaseDir, "release.zip");
            using (var archive = ZipFile.Open(ZipPath, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("bralevex.exe").Open()))
                writer.Write("release " + ReleaseVersion);
            // Convert.ToHexString gives upper-case hex, unlike the stub's own lower-case digest of
            // the same bytes.
            ZipSha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(ZipPath)));

            // Port 0 makes the system choose a free port. The listener is stopped again so that
            // the stub can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The test runs from tests/bralevex.Tests/bin/<configuration>/<framework>/.
            var testDir = new DirectoryInfo(AppContext.BaseDirectory);
            // Five steps up from the output folder reach the repository root. The stub dll is
            // taken from the same configuration, for example
            // stubs/api-server/bin/Debug/net10.0/api-server.dll for a Debug test run.
            var stubDll = Path.GetFullPath(Path.Combine(testDir.FullName, "../../../../../stubs/api-server/bin",
                testDir.Parent!.Name, "net10.0", "api-server.dll"));
            var start = new ProcessStartInfo("dotnet") { UseShellExecute = false };
            foreach (var arg in new[] { stubDll, "--urls", BaseUrl, "--zip", ZipPath, "--version", ReleaseVersion })
                start.ArgumentList.Add(arg);
            // Sets the child's default log level to Warning, so only warnings and errors are
            // logged.
            start.Environment["Logging__LogLevel__Default"] = "Warning";
            _process = Process.Start(start)!;

            Environment.SetEnvironmentVariable(ApiService.BaseUrlVariable, BaseUrl);
            WaitUntilAnswering();
        }

        public string BaseUrl { get; }
        public string ZipPath { get; }
        public string ZipSha256 { get; }

        private void WaitUntilAnswering()
        {
            using var http = new HttpClient();
            // Retries every 200 ms for up to 30 seconds. While the stub is still starting, the
            // blocked GetAsync fails with an AggregateException, which is swallowed so the loop
            // tries again.
            for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline; Thread.Sleep(200))
            {
                try
                {
                    if (http.GetAsync(BaseUrl + "/api/app/check").Result.IsSuccessStatusCode) return;
                }
                catch (AggregateException)
                {
                }
            }
            throw new TimeoutException("The stub server did not answer at " + BaseUrl);
        }

        public void Dispose()
        {
            // Killing the whole tree also ends any child of the dotnet host.
            _process.Kill(entireProcessTree: true);
            _process.Dispose();
            Directory.Delete(Path.GetDirectoryName(ZipPath)!, recursive: true);
        }
    }
}
