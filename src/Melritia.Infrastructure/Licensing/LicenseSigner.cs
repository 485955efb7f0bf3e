/*
 * Turns a SignRequest into a signed license. Sign copies the request into a LicenseInfo, stamps
 * the issue time, serializes it to JSON and signs that text's UTF-8 bytes with SM2. Serialize then
 * writes the envelope as the .lic text, with the payload kept as a string so its signed bytes are
 * unchanged.
 */
using System;
using System.Text;
using Newtonsoft.Json;

namespace Melritia.Infrastructure.Licensing
{
    /// <summary>签发许可证：算到期日、用私钥签名、写成 .lic 文本。</summary>
    public static class LicenseSigner
    {
        /// <summary>按月授权：生效日起 months 个月后的那一天结束（本地 23:59:59）。</summary>
        public static DateTimeOffset ExpireByMonths(DateTimeOffset notBefore, int months) =>
            new(notBefore.AddMonths(months).Date.AddDays(1).AddSeconds(-1));

        public static string PeriodText(int months) => months + " 个月";

        /// <summary>签名：许可证内容序列化为 JSON 原文，对其 UTF-8 字节做 SM2 签名。</summary>
        public static (LicenseEnvelope Envelope, LicenseInfo Info) Sign(string privateHex, SignRequest request)
        {
            // Each request field is copied by hand, so a field added to SignRequest must also be
            // added here, or it is left out of the signed payload.
            var info = new LicenseInfo
            {
                MachineCode = request.MachineCode, Customer = request.Customer, Serial = request.Serial,
                NotBefore = request.NotBefore, ExpireAt = request.ExpireAt, PeriodText = request.PeriodText,
                Kid = request.Kid, IssuedBy = request.IssuedBy, Remark = request.Remark,
                IssuedAt = DateTimeOffset.Now
            };
            var payload = JsonConvert.SerializeObject(info);
            var signature = Sm2.Sign(privateHex, Encoding.UTF8.GetBytes(payload));
            return (new() { Kid = request.Kid, Payload = payload, Signature = signature }, info);
        }

        public static string Serialize(LicenseEnvelope envelope) => JsonConvert.SerializeObject(envelope, Formatting.Indented);
    }
}
