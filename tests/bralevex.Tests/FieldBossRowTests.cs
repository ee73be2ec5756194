/*
 * Checks FieldBossRow.RefreshRemain against a fixed clock for a missing, a due and a pending spawn
 * time.
 */
using System;
using bralevex;
using Xunit;

namespace bralevex.Tests
{
    public class FieldBossRowTests
    {
        [Fact]
        public void RefreshRemain_ReportsMissingDueAndCountdown()
        {
            var now = new DateTime(2026, 12, 18, 10, 0, 0);
            var row = new FieldBossRow { SpawnAt = now.AddHours(1) };
            row.RefreshRemain(now);
            // Clearing SpawnAt after a refresh must reset the row's texts rather than keep the
            // one-hour countdown.
            row.SpawnAt = null;
            row.RefreshRemain(now);
            Assert.Equal(("-", "미입력", 9), (row.RemainingText, row.StatusText, row.SortGroup));

            // A spawn time equal to now already counts as expired.
            row.SpawnAt = now;
            row.RefreshRemain(now);
            Assert.Equal(("시간만료 - 다시 인식해주세요", 5), (row.RemainingText, row.SortGroup));

            // 26 h 2 min 3.9 s ahead shows as 26:02:03: hours run past 24 and the fraction of a
            // second is dropped.
            row.SpawnAt = now.AddHours(26).AddMinutes(2).AddSeconds(3.9);
            row.RefreshRemain(now);
            Assert.Equal(("26:02:03", "대기중", 1), (row.RemainingText, row.StatusText, row.SortGroup));
        }
    }
}
