/*
 * Persists the signing tool's settings as indented JSON under the user's roaming application data;
 * Folder also holds the ledger database.
 */
using System;
using System.IO;
using Melritia.Infrastructure.Licensing;
using Newtonsoft.Json;

namespace Melritia.LicenseTool.Gui
{
    /// <summary>工具设置（私钥路径、签发方、kid、输出目录），存于用户应用数据目录的 settings.json。</summary>
    public sealed class AppSettings
    {
        /// <summary>设置与台账所在目录。</summary>
        public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Melritia", "LicenseTool");

        private static string FilePath => Path.Combine(Folder, "settings.json");

        public string KeyPath { get; set; } = "";
        public string IssuedBy { get; set; } = "";
        /// <summary>
        /// Defaults to the built-in kid; properties missing from a settings file keep these
        /// initializer values when it is loaded.
        /// </summary>
        public string Kid { get; set; } = BuiltinPublicKey.Kid;
        public string OutDir { get; set; } = "";

        /// <summary>没有设置文件时给默认值。</summary>
        public static AppSettings Load() =>
            File.Exists(FilePath) ? JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

        public void Save()
        {
            // Creates the folder first so the first save works on a fresh profile; the whole file
            // is overwritten each time.
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, Formatting.Indented));
        }
    }
}
