/*
 * Carries a .lic file's three strings; the Signature covers exactly the Payload text, byte for
 * byte.
 */
namespace Melritia.Infrastructure.Licensing
{
    /// <summary>.lic 文件本身：kid、被签名的许可证内容（JSON 原文）与其 SM2 签名。</summary>
    public sealed class LicenseEnvelope
    {
        public string Kid { get; set; } = "";
        public string Payload { get; set; } = "";
        public string Signature { get; set; } = "";
    }
}
