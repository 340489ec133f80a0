/*
 * Tests DrgApiClient's static rules, namely date-range selection, day splitting and sync-config
 * parsing, and checks that unreachable or blank endpoints produce a failed reply. The last test
 * changes the shared Config.Current.Endpoint and then sets it back to the harness Endpoint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static DRG.DRGInterfaceClient.Tests.Harness;

namespace DRG.DRGInterfaceClient.Tests
{
    /// <summary>The rules and error paths of DrgApiClient that the jobs rest on.</summary>
    public class RuleTests
    {
        [Fact]
        public void DateRange_ReachesBackByTypeAndSplitsByDay()
        {
            // With arguments 1 and 5, "full" reaches back by the third argument and "incremental"
            // by the second.
            Assert.Equal((Day(5), Day(0)), DrgApiClient.ComputeDateRange("full", 1, 5));
            Assert.Equal((Day(1), Day(0)), DrgApiClient.ComputeDateRange("incremental", 1, 5));

            // The range crosses a month end, and 2026 is not a leap year, so three single-day
            // buckets follow 27 February.
            var days = DrgApiClient.SplitByDay("2026-02-27", "2026-03-01");
            Assert.Equal(new[] { "2026-02-27", "2026-02-28", "2026-03-01" }, days.Select(b => b.Item1));
            Assert.All(days, b => Assert.Equal(b.Item1, b.Item2));
            Assert.Single(DrgApiClient.SplitByDay("2026-03-01", "2026-03-01"));
            // A start date after the end date yields no buckets.
            Assert.Empty(DrgApiClient.SplitByDay("2026-03-02", "2026-03-01"));
        }

        [Fact]
        public void ParseSyncConfig_ReadsNumbersAndStrings()
        {
            var fromNumbers = DrgApiClient.ParseSyncConfig(new Dictionary<string, object> { { "lookbackDays", 3 }, { "enabled", 1 } });
            var fromStrings = DrgApiClient.ParseSyncConfig(new Dictionary<string, object> { { "lookbackDays", "4" }, { "enabled", "True" } });
            // A missing lookbackDays reads as 0, "N" reads as false, and an absent synFlag stays
            // null.
            var off = DrgApiClient.ParseSyncConfig(new Dictionary<string, object> { { "enabled", "N" } });
            Assert.Equal((3, true), (fromNumbers.lookbackDays, fromNumbers.enabled));
            Assert.Equal((4, true), (fromStrings.lookbackDays, fromStrings.enabled));
            Assert.Equal((0, false, null), (off.lookbackDays, off.enabled, off.synFlag));
        }

        [Fact]
        public void Request_RefusedOrEmptyEndpointIsAFailedReply()
        {
            foreach (var endpoint in new[] { "http://127.0.0.1:1/csp/drg/sysInternalMutiple", "" })
            {
                Config.Current.Endpoint = endpoint;
                var resp = Await(DrgApiClient.GetSyncConfigAsync("46600083", new Dictionary<string, object>()));
                Assert.False(DrgApiClient.IsOk(resp));
                // The error text must differ from this literal, so the real cause of the failure
                // reaches the caller.
                Assert.NotEqual("未知错误", DrgApiClient.GetError(resp));
            }
            Config.Current.Endpoint = Endpoint;
        }
    }
}
