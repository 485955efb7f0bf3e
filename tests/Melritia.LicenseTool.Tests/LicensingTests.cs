/*
 * Signs license envelopes with the development private key read from the test output folder. Each
 * one is then passed to LicenseVerifier, which checks it against BuiltinPublicKey and its kid. The
 * tests cover accepted and refused licenses, an SM2 sign-and-verify round trip with a fresh key
 * pair, month-based expiry and the machine-code format.
 */
using System;
using System.IO;
using System.Text;
using Melritia.Infrastructure.Licensing;
using Xunit;

namespace Melritia.LicenseTool.Tests
{
    public sealed class LicensingTests
    {
        /// <summary>开发密钥对的私钥，与 BuiltinPublicKey.Hex 配对。</summary>
        internal static readonly string DevKeyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dev-private.txt");

        private const string Machine = "HD7K-3M9P-QX2W-8TZR-5N4C";

        /// <summary>
        /// Signs a fixed payload with the given private key and kid, then serializes only the
        /// envelope to the JSON text that a license file holds.
        /// </summary>
        private static string SignedJson(string privateHex, string kid = BuiltinPublicKey.Kid) =>
            LicenseSigner.Serialize(LicenseSigner.Sign(privateHex, new()
            {
                MachineCode = Machine, Customer = "测试客户", Serial = "MELRITIA-1", Kid = kid, PeriodText = "12 个月",
                NotBefore = DateTimeOffset.Now, ExpireAt = DateTimeOffset.Now.AddYears(1)
            }).Envelope);

        [Fact]
        public void SignedLicensePassesWithItsMachineAndWithNone()
        {
            var json = SignedJson(File.ReadAllText(DevKeyPath).Trim());
            // A lower-cased machine code still passes, so the machine comparison ignores case; a
            // null machine code skips that check.
            var r = LicenseVerifier.Verify(json, Machine.ToLowerInvariant());
            Assert.True(r.Ok, r.Reason);
            Assert.Equal("测试客户", r.Info!.Customer);
            Assert.True(LicenseVerifier.Verify(json, null).Ok);
            // PayloadHash gives 64 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{64}$", LicenseVerifier.PayloadHash(json));
        }

        [Fact]
        public void VerifyRefusesChangedPayloadOtherMachineOtherKidAndNonLicence()
        {
            var key = File.ReadAllText(DevKeyPath).Trim();
            var json = SignedJson(key);

            // Editing the customer after signing breaks the signature, yet Info still carries the
            // parsed payload with the edited name.
            var changed = LicenseVerifier.Verify(json.Replace("测试客户", "别的客户"), null);
            Assert.False(changed.Ok);
            Assert.Contains("签名校验失败", changed.Reason);
            Assert.Equal("别的客户", changed.Info!.Customer);

            Assert.Contains("机器码不匹配", LicenseVerifier.Verify(json, "AAAA-BBBB-CCCC-DDDD-EEEE").Reason);
            // The payload is signed with the right key but carries a kid other than the built-in
            // one, so it is refused.
            Assert.Contains("kid 不符", LicenseVerifier.Verify(SignedJson(key, "LIC-2025"), null).Reason);

            // Empty text, non-JSON text, a JSON array and an envelope with a null payload all fail
            // with no Info.
            foreach (var text in new[] { "", "not a licence", "[1, 2]", "{\"Kid\":\"LIC-2026\",\"Payload\":null}" })
            {
                var r = LicenseVerifier.Verify(text, null);
                Assert.False(r.Ok);
                Assert.Null(r.Info);
            }
        }

        [Fact]
        public void NewKeyPairSignsButFailsTheBuiltinCheck()
        {
            // A fresh pair verifies its own signature, but a license signed with it fails against
            // the built-in public key.
            var kp = Sm2.GenerateKeyPair();
            var data = Encoding.UTF8.GetBytes("payload");
            Assert.True(Sm2.Verify(kp.PublicHex, data, Sm2.Sign(kp.PrivateHex, data)));
            Assert.Contains("签名校验失败", LicenseVerifier.Verify(SignedJson(kp.PrivateHex), Machine).Reason);
        }

        /// <summary>
        /// The 31st of January plus 13 months lands on the last day of February a year later. It is
        /// clamped because February has no 31st, and then set to 23:59:59.
        /// </summary>
        [Fact]
        public void ExpireByMonthsEndsAtEndOfDayAtMonthEnd() =>
            Assert.Equal(new DateTimeOffset(new DateTime(2027, 2, 28, 23, 59, 59)),
                LicenseSigner.ExpireByMonths(new DateTimeOffset(new DateTime(2026, 1, 31)), 13));

        [Fact]
        public void MachineCodeHasFiveGroupsOfFourAndIsStable()
        {
            var code = MachineCode.Collect().Code;
            // The code has five dash-separated groups of four, drawn from the digits 2-9 and the
            // letters other than I, L and O.
            Assert.Matches("^[2-9A-HJKMNP-Z]{4}(-[2-9A-HJKMNP-Z]{4}){4}$", code);
            // Collecting twice on the same machine gives the same code.
            Assert.Equal(code, MachineCode.Collect().Code);
        }
    }
}
