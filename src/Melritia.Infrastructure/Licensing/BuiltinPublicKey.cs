namespace Melritia.Infrastructure.Licensing
{
    /// <summary>
    /// 程序内置的签发公钥：许可证只认这把公钥和这个 kid。
    /// 现为开发密钥对的公钥（私钥在 tests/Melritia.LicenseTool.Tests/dev-private.txt）；
    /// 正式签发前用「④ 设置 → 生成新密钥对」换掉，把新公钥写进 Hex。
    /// </summary>
    public static class BuiltinPublicKey
    {
        public const string Kid = "LIC-2026";

        public const string Hex =
            "048655ca158e9c9d207871baf323bd2ab4fc2228f05cc65453d262b210a9d5449ae420bd4bb8c4280b669e1ce7fb889c97f0ee44defc724b1c95a27c2ebd53ed67";
    }
}
