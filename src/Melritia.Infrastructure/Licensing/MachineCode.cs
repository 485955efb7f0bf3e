/*
 * Derives a short machine fingerprint. Collect reads four hardware serials through WMI, skips any
 * that fail or are blank, and appends the computer name. It then hashes the '|'-joined text with
 * SM3 and maps the first 20 hash bytes to characters. Degraded tells the caller that the code
 * rests on fewer inputs.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;

namespace Melritia.Infrastructure.Licensing
{
    /// <summary>本机机器码：硬件标识与计算机名经 SM3 摘要，写成 5 组 4 位（如 HD7K-3M9P-QX2W-8TZR-5N4C）。</summary>
    public static class MachineCode
    {
        /// <summary>去掉易混的 0 O 1 I L。</summary>
        private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

        /// <summary>
        /// Order matters: reordering or adding items changes every machine code already in use.
        /// </summary>
        private static readonly (string Class, string Property)[] Items =
        {
            ("Win32_Processor", "ProcessorId"), ("Win32_BaseBoard", "SerialNumber"),
            ("Win32_BIOS", "SerialNumber"), ("Win32_DiskDrive", "SerialNumber")
        };

        /// <summary>取不到的硬件项（精简系统、WMI 被禁用）跳过并置 Degraded，计算机名总会参与。</summary>
        public static (string Code, bool Degraded) Collect()
        {
            var parts = new List<string>();
            var degraded = false;
            foreach (var item in Items)
            {
                string? value = null;
                try { value = Wmi(item.Class, item.Property); }
                catch (Exception) { }
                if (string.IsNullOrWhiteSpace(value)) degraded = true;
                else parts.Add(value!.Trim());
            }
            parts.Add(Environment.MachineName);

            var hash = Sm2.Sm3(Encoding.UTF8.GetBytes(string.Join("|", parts)));
            var code = new StringBuilder();
            for (var i = 0; i < 20; i++)
            {
                if (i > 0 && i % 4 == 0) code.Append('-');
                // Each byte is reduced modulo the 31-character alphabet, e.g. byte 200 gives index
                // 14, 'G'. Dashes before positions 4, 8, 12 and 16 make five groups of four.
                code.Append(Alphabet[hash[i] % Alphabet.Length]);
            }
            return (code.ToString(), degraded);
        }

        /// <summary>
        /// Returns the first non-blank value among the instances WMI lists; query errors reach the
        /// catch in Collect.
        /// </summary>
        private static string? Wmi(string wmiClass, string property)
        {
            using var searcher = new ManagementObjectSearcher("SELECT " + property + " FROM " + wmiClass);
            foreach (ManagementBaseObject o in searcher.Get())
            {
                var value = o[property]?.ToString();
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return null;
        }
    }
}
