/*
 * Checks a .lic text step by step and returns the first failure with a readable reason. The steps
 * are envelope shape, kid, the SM2 signature over the payload bytes with the built-in public key,
 * and then the optional machine binding. PayloadHash gives the SM3 digest of those same payload
 * bytes.
 */
using System;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Utilities.Encoders;

namespace Melritia.Infrastructure.Licensing
{
    /// <summary>校验 .lic 文本：kid、内置公钥验签、（可选）机器码绑定。不判断日期。</summary>
    public static class LicenseVerifier
    {
        /// <summary>Info 只要能读出就给出，校验失败时也能看到文件声称的内容。</summary>
        public static (bool Ok, string Reason, string? Kid, LicenseInfo? Info) Verify(string json, string? machineCode)
        {
            var envelope = Read<LicenseEnvelope>(json);
            if (envelope == null || string.IsNullOrEmpty(envelope.Payload) || string.IsNullOrEmpty(envelope.Signature))
                return (false, "不是许可证文件（内容无法识别）", null, null);
            // Parsed before the kid and signature checks so a rejected file can still show what it
            // claims; an unparsable payload gives null here and is reported only after the
            // signature passes.
            var info = Read<LicenseInfo>(envelope.Payload);
            if (envelope.Kid != BuiltinPublicKey.Kid)
                return (false, "kid 不符：文件为 " + envelope.Kid + "，程序内置公钥为 " + BuiltinPublicKey.Kid, envelope.Kid, info);
            if (!Sm2.Verify(BuiltinPublicKey.Hex, Encoding.UTF8.GetBytes(envelope.Payload), envelope.Signature))
                return (false, "签名校验失败：文件被改动过，或私钥与内置公钥不配对", envelope.Kid, info);
            if (info == null)
                return (false, "许可证内容无法读取", envelope.Kid, null);
            // A null machineCode skips the binding; otherwise the given code is trimmed and
            // compared ignoring case.
            if (machineCode != null && !string.Equals(info.MachineCode, machineCode.Trim(), StringComparison.OrdinalIgnoreCase))
                return (false, "机器码不匹配：许可证绑定 " + info.MachineCode + "，核对的是 " + machineCode, envelope.Kid, info);
            return (true, "", envelope.Kid, info);
        }

        /// <summary>被签名内容的 SM3 摘要（十六进制）。</summary>
        public static string PayloadHash(string json) =>
            Hex.ToHexString(Sm2.Sm3(Encoding.UTF8.GetBytes(JsonConvert.DeserializeObject<LicenseEnvelope>(json)!.Payload)));

        /// <summary>
        /// Only JSON errors become null; other exceptions propagate to the caller.
        /// </summary>
        private static T? Read<T>(string json) where T : class
        {
            try { return JsonConvert.DeserializeObject<T>(json); }
            catch (JsonException) { return null; }
        }
    }
}
