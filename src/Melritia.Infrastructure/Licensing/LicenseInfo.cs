/*
 * The JSON form of this class is the signed payload, and Sign never sets Seats, so it stays at its
 * default of 1.
 */
using System;

namespace Melritia.Infrastructure.Licensing
{
    /// <summary>许可证内容（被签名的部分）：签发请求的各项，加上签发时间与授权点数。</summary>
    public class LicenseInfo : SignRequest
    {
        public DateTimeOffset IssuedAt { get; set; }
        public int Seats { get; set; } = 1;
    }
}
