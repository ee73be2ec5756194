/*
 * Runs ApiService and UpdateService against the stub server that StubServer starts. xUnit creates
 * that fixture once and shares it with every test in this class through IClassFixture. The stub
 * keeps its users in memory for its whole run, so each test signs up its own username and no test
 * sees another's account.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using bralevex.Services;
using Xunit;

namespace bralevex.Tests
{
    public class ApiStubTests : IClassFixture<StubServer>
    {
        private readonly StubServer _stub;

        public ApiStubTests(StubServer stub)
        {
            _stub = stub;
        }

        // Signs a user up past ApiService, whose successful sign-up stores tokens with DPAPI (Windows only).
        private async Task RegisterOnStubAsync(string username)
        {
            using var http = new HttpClient();
            var response = await http.PostAsJsonAsync(_stub.BaseUrl + "/api/auth/register", new { username, password = "secret1" });
            response.EnsureSuccessStatusCode();
        }

        [Fact]
        public async Task CheckUpdateAsync_OffersOnlyANewerRelease()
        {
            var api = new ApiService(new TokenStore());

            var older = await api.CheckUpdateAsync("1.0.0.0");
            Assert.True(older.UpdateRequired);
            Assert.Equal(StubServer.ReleaseVersion, older.LatestVersion);
            Assert.StartsWith(_stub.BaseUrl, older.DownloadUrl);

            // An equal version is not offered, since only a strictly greater release version
            // counts as newer.
            var same = await api.CheckUpdateAsync(StubServer.ReleaseVersion);
            Assert.False(same.UpdateRequired);
        }

        [Fact]
        public async Task RegisterEasyAsync_TakenName_FailsWithServersMessage()
        {
            await RegisterOnStubAsync("taken_name");

            var api = new ApiService(new TokenStore());
            // The second sign-up of the same name gets the stub's 409 answer, and the test
            // requires ApiService to surface that text as the exception message.
            var ex = await Assert.ThrowsAsync<Exception>(() => api.RegisterEasyAsync("taken_name", "secret1"));
            Assert.Equal("username is already taken", ex.Message);
        }

        [Fact]
        public async Task LoginAsync_WrongPassword_Fails_AndMeWithoutSessionIsNull()
        {
            await RegisterOnStubAsync("login_user");

            var api = new ApiService(new TokenStore());
            // The stub answers a wrong password with 401 and no body.
            await Assert.ThrowsAsync<HttpRequestException>(() => api.LoginAsync("login_user", "wrong-password"));
            Assert.Null(await api.MeAsync());
        }

        [Fact]
        public async Task DownloadAndStageZipAsync_UnpacksRelease_AndRefusesWrongOrMissingSha256()
        {
            var check = await new ApiService(new TokenStore()).CheckUpdateAsync("1.0.0.0");
            using var http = new HttpClient();

            // ZipSha256 is upper-case hex while the stub's check answer carries lower case, so
            // this call succeeds only if the digest match ignores case.
            var staged = await UpdateService.DownloadAndStageZipAsync(http, check.DownloadUrl, _stub.ZipSha256, check.LatestVersion);
            Assert.Equal("release " + StubServer.ReleaseVersion, File.ReadAllText(Path.Combine(staged.StageDir, "bralevex.exe")));

            // A wrong digest and an empty one must both stop the staging.
            foreach (var badSha in new[] { new string('0', 64), "" })
                await Assert.ThrowsAsync<InvalidOperationException>(
                    () => UpdateService.DownloadAndStageZipAsync(http, check.DownloadUrl, badSha, check.LatestVersion));
        }
    }
}
