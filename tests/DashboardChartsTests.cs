/*
 * Tests of the history charts' reading rules (Series): a missing history value must read as
 * NaN, so Plot draws a gap instead of a false zero. Rows come from JSON text, as the agent's
 * history reply does.
 */
using System.Collections;
using System.Collections.Generic;
using Xunit;

namespace VMMonitor.Tests {
    public class DashboardChartsTests {
        const string Row = "{\"ts\":1,\"net_down_bps\":2097152,\"cpu_temp_c\":null,\"gpu_percent\":\"n/a\",\"details\":{\"gpus\":{\"0\":{\"temp_c\":61.5}},\"cpu\":[12,null,\"7.5\",true]}}";

        [Theory]
        [InlineData(1.0 / 1048576, 2.0, "net_down_bps")]
        [InlineData(1.0, 61.5, "details", "gpus", "0", "temp_c")]
        [InlineData(1.0, double.NaN, "cpu_temp_c")]
        [InlineData(1.0, double.NaN, "gpu_percent")]
        [InlineData(1.0, double.NaN, "ram_percent")]
        [InlineData(1.0, double.NaN, "details", "gpus", "1", "temp_c")]
        [InlineData(1.0, double.NaN, "details", "paging", "in_pages_s")]
        public void ValueReadsScaledNumberAndGapForMissing(double scale, double expected, params string[] path) {
            var series = new Series("GPU", "#FDEE00", r => Series.Value(r, scale, path), true);
            Assert.Equal(expected, series.Read(Data.Parse(Row)));
        }

        [Theory]
        [InlineData("details", 0, 12.0)]
        [InlineData("details", 2, 7.5)]
        [InlineData("details", 1, double.NaN)]
        [InlineData("details", 3, double.NaN)]
        [InlineData("details", 4, double.NaN)]
        [InlineData("details", -1, double.NaN)]
        [InlineData("none", 0, double.NaN)]
        public void ItemReadsCoreLoadAndGapForMissing(string details, int core, double expected) {
            var cores = Data.Parse(Row).TryGetValue(details, out object found) ? ((Dictionary<string, object>)found)["cpu"] as IList : null;
            Assert.Equal(expected, Series.Item(cores, core));
        }
    }
}
