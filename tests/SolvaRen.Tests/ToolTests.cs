using NPOI.XSSF.UserModel;
using SolvaRen.Controller;
using SolvaRen.Util;
using System.Data;
using System.IO;
using Xunit;

namespace SolvaRen.Tests
{
    public class ToolTests
    {
        [Fact]
        public void CreateExcelWritesAHeaderRowThenARowPerDataRow()
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("快递单号");
            dt.Columns.Add("物流状态");
            dt.Rows.Add("ZT1", "已签收");
            dt.Rows.Add("ZT2", "运输中");
            string path = Path.Combine(Path.GetTempPath(), "solvaren-test-" + System.Guid.NewGuid().ToString("N") + ".xlsx");
            Tool.CreateExcel(dt, path);

            using (var fs = File.OpenRead(path))
            {
                var sheet = new XSSFWorkbook(fs).GetSheetAt(0);
                // LastRowNum is zero-based, so 2 means rows 0 to 2: the header plus both data
                // rows.
                Assert.Equal(2, sheet.LastRowNum);
                Assert.Equal("物流状态", sheet.GetRow(0).GetCell(1).StringCellValue);
                Assert.Equal("ZT2", sheet.GetRow(2).GetCell(0).StringCellValue);
            }
        }

        [Fact]
        public void WuliuReSetRetypesQueriedRowsWithTheCompanysKeywords()
        {
            // Gives the new account 10 paid queries before the queue runs its five numbers.
            Env.SignIn(10);
            Env.Server.Couriers.Add("JT500", "极兔", "", new[] { "2026-12-04 12:00:00", "快件已妥投", "江苏省", "南京市" });
            // JT501's newest entry holds 丰巢 and its older one 地址不详, yet the final check expects
            // 异常件, so the 地址不详 match wins over the 代收 keyword.
            Env.Server.Couriers.Add("JT501", "极兔", "", new[] { "2026-12-04 12:00:00", "快件已存放丰巢", "江苏省", "南京市" },
                new[] { "2026-12-03 12:00:00", "地址不详，联系收件人", "江苏省", "南京市" });
            Env.Server.Couriers.Add("JT502", "极兔", "", new[] { "2026-12-04 12:00:00", "快件到达转运中心", "江苏省", "南京市" });
            Env.Server.Couriers.Add("JT504", "极兔", "", new[] { "2026-12-04 12:00:00", "快件出库扫描", "江苏省", "南京市" });
            // JT503 gets no courier entry, which is why it ends up typed 无物流.
            QueryQueue.createTask("jitu", "极兔", "JT500\nJT501\nJT502\nJT503\nJT504\n", "", "");
            QueryQueue.runQueue();
            long id = (long)SQLite.GetSingle("SELECT max(id) FROM task;");
            Assert.Equal("运输中", SQLite.GetSingle("SELECT type FROM task_item_" + id + " WHERE order_number = 'JT500';"));
            // 默认关键词与解析时的固定词相同，重设不改变类型
            Tool.wuliuReSet("极兔", id.ToString());
            Assert.Equal("已签收", SQLite.GetSingle("SELECT type FROM task_item_" + id + " WHERE order_number = 'JT504';"));

            // Keywords are given one per line; with 妥投 listed, JT500 moves from 运输中 to 已签收 on the
            // next reset.
            Tool.saveConfig("WULIU_KEY_已签收_极兔", "签收\r\n妥投\r\n");
            Tool.saveConfig("WULIU_KEY_代收_极兔", "丰巢");
            Tool.saveConfig("WULIU_KEY_异常件_极兔", "地址不详");
            // With state 0 and no type, JT502 looks unqueried, and the DBNull expected for it
            // shows the reset leaves such rows untouched.
            SQLite.ExecuteSql("UPDATE task_item_" + id + " SET state = '0', type = NULL WHERE order_number = 'JT502';");
            Tool.wuliuReSet("极兔", id.ToString());

            DataTable rows = SQLite.GetDataTable("SELECT order_number, type FROM task_item_" + id + " ORDER BY id;");
            // Rows are read in id order: JT500, JT501, JT502, JT503.
            Assert.Equal(new object[] { "已签收", "异常件", System.DBNull.Value, "无物流" }, new[] { rows.Rows[0][1], rows.Rows[1][1], rows.Rows[2][1], rows.Rows[3][1] });
        }

        [Fact]
        public void NewDatabaseHoldsTheSettingsAndRulesTheScreensParse()
        {
            Env.FreshDb();
            foreach (string key in new[] { "REMENBER_PSW", "RULE_INDEX", "WULIU_TYPE", "WULIU_ORDER" })
            {
                Assert.Equal(0, int.Parse(Tool.getConfig(key)));
            }
            // WULIU_COUNT has no stored value at first, so getConfig returns null rather than 0.
            Assert.Null(Tool.getConfig("WULIU_COUNT"));
            // Rule rows 0, 1 and 2 each hold JSON text with the same defaults.
            for (int id = 0; id < 3; id++)
            {
                var rule = Newtonsoft.Json.Linq.JObject.Parse(SQLite.GetSingle("SELECT content FROM rule_config WHERE id = @p0;", id).ToString());
                Assert.Equal(48, int.Parse(rule["delay_stop_time"].ToString()));
                Assert.Equal(2, int.Parse(rule["cuofen_count"].ToString()));
                Assert.Equal("", rule["cuofen_model"].ToString());
            }
        }
    }
}
