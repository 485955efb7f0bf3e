/*
 * Issuer-side input for a license; Sign copies each property into LicenseInfo, and Kid is written
 * both into the payload and onto the envelope.
 */
using System;

namespace Melritia.Infrastructure.Licensing
{
    /// <summary>签发请求：许可证绑定的机器码、客户、授权期与签发方。</summary>
    public class SignRequest
    {
        public string MachineCode { get; set; } = "";
        public string Customer { get; set; } = "";
        public string Serial { get; set; } = "";
        public DateTimeOffset NotBefore { get; set; }
        public DateTimeOffset ExpireAt { get; set; }
        public string PeriodText { get; set; } = "";
        public string Kid { get; set; } = "";
        public string IssuedBy { get; set; } = "";
        public string Remark { get; set; } = "";
    }
}
