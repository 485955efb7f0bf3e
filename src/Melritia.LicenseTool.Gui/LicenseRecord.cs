/*
 * Ledger row: the license content plus file path and payload hash, with local-time display strings
 * and a status derived from ExpireAt.
 */
using System;
using Melritia.Infrastructure.Licensing;

namespace Melritia.LicenseTool.Gui
{
    /// <summary>台账中的一条：签出的许可证内容，加上文件位置与摘要。</summary>
    public sealed class LicenseRecord : LicenseInfo
    {
        public string FilePath { get; set; } = "";
        public string PayloadHash { get; set; } = "";

        /// <summary>
        /// Dates show in this machine's local time zone, whatever offset they were stored with.
        /// </summary>
        public string NotBeforeText => NotBefore.LocalDateTime.ToString("yyyy-MM-dd");
        public string ExpireText => ExpireAt.LocalDateTime.ToString("yyyy-MM-dd");
        public string IssuedText => IssuedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm");

        /// <summary>过了到期时刻为「已过期」，最后 30 天为「即将到期」。</summary>
        public string StatusText => DateTimeOffset.Now > ExpireAt ? "已过期"
            : DateTimeOffset.Now > ExpireAt.AddDays(-30) ? "即将到期" : "有效";
    }
}
