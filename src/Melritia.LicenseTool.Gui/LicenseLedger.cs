/*
 * Keeps a SQLite record of issued licenses. Every public method opens its own short-lived
 * connection through Open, which creates the folder and the table on first use, so no setup call
 * is needed. Add inserts one row, Query reads rows back into LicenseRecord objects newest first,
 * and ExportCsv formats those same rows as comma-separated text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Melritia.LicenseTool.Gui
{
    /// <summary>许可证台账（SQLite）：每签发一张记一条，可按关键字查询、导出 CSV。</summary>
    public sealed class LicenseLedger
    {
        /// <summary>
        /// Column order here drives the INSERT placeholders $0 to $11, the values array in Add and
        /// the reader indexes 0 to 11 in Query, so a change must be made in all of them.
        /// </summary>
        private const string Fields = "Serial, MachineCode, Customer, Kid, NotBefore, ExpireAt, PeriodText, IssuedAt, Seats, Remark, FilePath, PayloadHash";

        /// <summary>dbPath 为 null 时用设置目录下的 ledger.db。</summary>
        public LicenseLedger(string? dbPath) => DbPath = dbPath ?? Path.Combine(AppSettings.Folder, "ledger.db");

        public string DbPath { get; }

        public void Add(LicenseRecord r)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "INSERT INTO licenses (" + Fields + ") VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11)";
            // Dates are stored as round-trip "o" text that keeps the offset, and Date parses them
            // back.
            var values = new object[]
            {
                r.Serial, r.MachineCode, r.Customer, r.Kid, r.NotBefore.ToString("o"), r.ExpireAt.ToString("o"),
                r.PeriodText, r.IssuedAt.ToString("o"), r.Seats, r.Remark, r.FilePath, r.PayloadHash
            };
            for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + i, values[i]);
            cmd.ExecuteNonQuery();
        }

        /// <summary>最新签发的在前；关键字（空则全部）匹配许可证号、客户、机器码、备注。</summary>
        public List<LicenseRecord> Query(string? keyword)
        {
            var kw = (keyword ?? "").Trim();
            using var db = Open();
            using var cmd = db.CreateCommand();
            // When $kw is empty, every row is returned; otherwise each column is matched against
            // %kw%. SQLite LIKE ignores ASCII case and treats any % or _ typed in the keyword as
            // wildcards. id is the rowid, so DESC puts the latest insert first.
            cmd.CommandText = "SELECT " + Fields + " FROM licenses WHERE $kw = '' OR Serial LIKE $like OR Customer LIKE $like" +
                              " OR MachineCode LIKE $like OR Remark LIKE $like ORDER BY id DESC";
            cmd.Parameters.AddWithValue("$kw", kw);
            cmd.Parameters.AddWithValue("$like", "%" + kw + "%");
            var list = new List<LicenseRecord>();
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                list.Add(new()
                {
                    Serial = rd.GetString(0), MachineCode = rd.GetString(1), Customer = rd.GetString(2), Kid = rd.GetString(3),
                    NotBefore = Date(rd.GetString(4)), ExpireAt = Date(rd.GetString(5)), PeriodText = rd.GetString(6),
                    IssuedAt = Date(rd.GetString(7)), Seats = rd.GetInt32(8), Remark = rd.GetString(9),
                    FilePath = rd.GetString(10), PayloadHash = rd.GetString(11)
                });
            return list;
        }

        /// <summary>与 Query 同样的行，带表头；含逗号、引号、换行的字段加引号。</summary>
        public string ExportCsv(string? keyword)
        {
            // Header order matches the fields array below. Seats is not exported, and StatusText
            // is worked out at export time, so the same row can read differently later. Lines end
            // with CRLF.
            var sb = new StringBuilder("许可证号,客户名称,机器码,授权期,生效日,到期日,状态,签发时间,备注,kid,文件,摘要\r\n");
            foreach (var r in Query(keyword))
            {
                var fields = new[]
                {
                    r.Serial, r.Customer, r.MachineCode, r.PeriodText, r.NotBeforeText, r.ExpireText,
                    r.StatusText, r.IssuedText, r.Remark, r.Kid, r.FilePath, r.PayloadHash
                };
                sb.Append(string.Join(",", fields.Select(Csv))).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Quotes only when needed and doubles inner quotes, e.g. a"b becomes "a""b".
        /// </summary>
        private static string Csv(string s) =>
            s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

        private static DateTimeOffset Date(string s) => DateTimeOffset.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>打开台账；第一次用时建表。</summary>
        private SqliteConnection Open()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DbPath)!);
            var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DbPath }.ToString());
            db.Open();
            using var cmd = db.CreateCommand();
            // CREATE TABLE IF NOT EXISTS runs on every open and does nothing once the table
            // exists; the caller owns and disposes the returned connection.
            cmd.CommandText = "CREATE TABLE IF NOT EXISTS licenses (id INTEGER PRIMARY KEY, Serial TEXT, MachineCode TEXT," +
                              " Customer TEXT, Kid TEXT, NotBefore TEXT, ExpireAt TEXT, PeriodText TEXT, IssuedAt TEXT," +
                              " Seats INTEGER, Remark TEXT, FilePath TEXT, PayloadHash TEXT)";
            cmd.ExecuteNonQuery();
            return db;
        }
    }
}
