/*
 * Each test runs against its own ledger database. Rows are added through a helper that fixes the
 * machine code and a one-year validity. The tests check that queries list the newest rows first
 * and narrow by keyword, that CSV export quotes its fields, and where LicenseRecord draws the line
 * between expired, expiring and valid.
 */
using System;
using System.IO;
using System.Linq;
using Melritia.LicenseTool.Gui;
using Xunit;

namespace Melritia.LicenseTool.Tests
{
    public sealed class LedgerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID-named
        /// database file under the temp folder and starts with no rows.
        /// </summary>
        private readonly LicenseLedger _ledger = new(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));

        private void Add(string serial, string customer, string remark = "") => _ledger.Add(new()
        {
            Serial = serial, Customer = customer, MachineCode = "HD7K-3M9P-QX2W-8TZR-5N4C", Remark = remark,
            NotBefore = DateTimeOffset.Now, ExpireAt = DateTimeOffset.Now.AddYears(1), IssuedAt = DateTimeOffset.Now
        });

        [Fact]
        public void QueryGivesNewestFirstAndKeywordNarrows()
        {
            Add("S-1", "甲公司");
            Add("S-2", "乙公司", "续费");
            Add("S-3", "丙公司");
            // Query(null) returns every row, with the last one added first.
            Assert.Equal(new[] { "S-3", "S-2", "S-1" }, _ledger.Query(null).Select(r => r.Serial));
            Assert.Equal("S-2", Assert.Single(_ledger.Query("续费")).Serial);
            Assert.Equal("S-1", Assert.Single(_ledger.Query("甲")).Serial);
            // The keyword also matches the machine code, which all three rows share, so all three
            // come back.
            Assert.Equal(3, _ledger.Query("3M9P").Count);
        }

        [Fact]
        public void CsvHoldsHeaderAndMatchingRowsWithQuotedFields()
        {
            Add("S-1", "甲公司");
            Add("S-2", "乙,\"丙\"公司");
            var lines = _ledger.ExportCsv("S-2").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(2, lines.Length);
            Assert.StartsWith("许可证号,客户名称,机器码", lines[0]);
            // A field holding a comma or a quote is wrapped in quotes and its inner quotes are
            // doubled.
            Assert.StartsWith("S-2,\"乙,\"\"丙\"\"公司\",HD7K-3M9P-QX2W-8TZR-5N4C,", lines[1]);
        }

        [Fact]
        public void StatusIsExpiredInLastThirtyDaysOrValid()
        {
            // Builds a record that expires the given number of days from now: -1 is expired, 29
            // falls within the last thirty days, and 31 is still valid.
            string Status(int days) => new LicenseRecord { ExpireAt = DateTimeOffset.Now.AddDays(days) }.StatusText;
            Assert.Equal("已过期", Status(-1));
            Assert.Equal("即将到期", Status(29));
            Assert.Equal("有效", Status(31));
        }
    }
}
