/*
 * Tests how MapRefreshState groups pushes into bursts and copies what it is given, and how
 * LiteSettingsStore round-trips settings and falls back to defaults. The store tests use the real
 * FilePath, which TestEnvironment has moved under a temporary folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using bralevex_overlay_lite;
using Xunit;

namespace bralevex.Tests
{
    public class MapRefreshStateTests
    {
        [Fact]
        public void Push_GroupsCloseUpdatesIntoOneBurst_AndResetClearsIt()
        {
            var state = new MapRefreshState();
            var map = new Dictionary<string, long> { ["a"] = 1 };
            state.Push(map);
            // Pushes 300 ms apart fall in one burst, so Elapsed keeps counting from the first
            // push.
            Thread.Sleep(300);
            state.Push(map);
            Assert.True(state.Elapsed >= System.TimeSpan.FromMilliseconds(300));

            // After a 1600 ms gap the next push opens a new burst, and Elapsed starts again at
            // zero.
            Thread.Sleep(1600);
            state.Push(map);
            Assert.Equal(System.TimeSpan.Zero, state.Elapsed);

            state.Reset();
            Assert.Equal(System.TimeSpan.Zero, state.Elapsed);
            Assert.Null(state.LatestCandidate);
        }

        [Fact]
        public void Push_KeepsCaseInsensitiveCopyOfCandidate()
        {
            var state = new MapRefreshState();
            var map = new Dictionary<string, long> { ["Morheim_1"] = 600000 };
            state.Push(map);
            // Changing the pushed map afterwards must not reach the stored candidate, and a lookup
            // in upper case must still find the entry.
            map["Morheim_1"] = 1;
            map["morheim_2"] = 2;

            Assert.Equal(600000, state.LatestCandidate!["MORHEIM_1"]);
            Assert.Single(state.LatestCandidate);
        }
    }

    public class LiteSettingsStoreTests
    {
        [Fact]
        public void Save_ThenLoad_ReturnsTimesAndSelection()
        {
            // Starts from whatever file is already there, so the test holds whichever store test
            // runs first.
            var settings = LiteSettingsStore.Load();
            settings.SelectedBossKeys = new List<string> { "eltnen_2" };
            settings.BossRemainingMs["eltnen_2"] = 90000;
            settings.LastLocalSyncEpochMs = 1234;
            LiteSettingsStore.Save(settings);

            var loaded = LiteSettingsStore.Load();
            Assert.Equal(new[] { "eltnen_2" }, loaded.SelectedBossKeys);
            Assert.Equal(90000, loaded.BossRemainingMs["eltnen_2"]);
            Assert.Equal(1234, loaded.LastLocalSyncEpochMs);
        }

        [Fact]
        public void Load_BrokenFile_GivesDefaults()
        {
            // Saving first creates the folder, so the broken text can then be written over the
            // file.
            LiteSettingsStore.Save(new LiteAppSettings());
            File.WriteAllText(LiteSettingsStore.FilePath, "{ not json");

            // Load swallows the error from the unreadable JSON and returns fresh defaults: every
            // catalog key selected, no times and a scale of 1.0.
            var loaded = LiteSettingsStore.Load();
            Assert.Equal(BossCatalog.All.Count, loaded.SelectedBossKeys.Count);
            Assert.Empty(loaded.BossRemainingMs);
            Assert.Equal(1.0, loaded.OverlayScale);
        }
    }
}
