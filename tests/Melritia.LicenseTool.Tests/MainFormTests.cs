/*
 * Builds MainForm and shows it the way the program does at startup. XDG_CONFIG_HOME points to a
 * per-test temp folder, so settings, ledger and output files all land there. The tests reach
 * private controls through reflection, set their values or click buttons, and then check labels,
 * the written license file, ledger rows and saved settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Melritia.Infrastructure.Licensing;
using Melritia.LicenseTool.Gui;
using Xunit;

namespace Melritia.LicenseTool.Tests
{
    /// <summary>像 Program.Main 那样建出主窗口并显示（Xvfb 下），设置与台账放在临时目录。</summary>
    public sealed class MainFormTests : IDisposable
    {
        private readonly string _home = Path.Combine(Path.GetTempPath(), "melritia-" + Guid.NewGuid().ToString("N"));
        private readonly MainForm _form;

        public MainFormTests()
        {
            // This is set before the form is built, because the ledger path shown in the status
            // bar is derived from it.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _home);
            _form = new MainForm();
            _form.Show();
        }

        public void Dispose()
        {
            _form.Dispose();
            // The recursive delete removes the settings, the ledger and any signed files the test
            // wrote.
            Directory.Delete(_home, true);
        }

        /// <summary>
        /// Private instance fields are read by name, so renaming a field in MainForm breaks these
        /// tests at run time rather than at compile time.
        /// </summary>
        private T Field<T>(string name) =>
            (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(_form)!;

        /// <summary>
        /// Yields every descendant control, each one before its own children.
        /// </summary>
        private static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));

        /// <summary>
        /// Formats the day that is the given number of days from today as yyyy-MM-dd, the format
        /// the expiry label uses.
        /// </summary>
        private static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        [Fact]
        public void StartShowsFourTabsLedgerPathAndExpiry()
        {
            Assert.Equal(4, All(_form).OfType<TabControl>().Single().TabPages.Count);
            Assert.Equal("台账：" + Path.Combine(_home, "Melritia", "LicenseTool", "ledger.db"),
                _form.Controls.OfType<StatusStrip>().Single().Items[0].Text);
            // The default period is 12 months from today, ending at 23:59:59.
            Assert.Equal("到期日：" + DateTime.Today.AddMonths(12).ToString("yyyy-MM-dd") + " 23:59:59（12 个月）",
                Field<Label>("_lblExpire").Text);
            Assert.Equal("共 0 条", Field<Label>("_lblCount").Text);
            var grid = Field<DataGridView>("_grid");
            // The grid's top must not sit above the bottom of its single sibling Panel, the query
            // bar.
            Assert.True(grid.Top >= grid.Parent.Controls.OfType<Panel>().Single().Bottom, "查询栏盖住了台账表头");
        }

        [Fact]
        public void ExpireLabelFollowsDaysAndDate()
        {
            // In days mode, 45 days gives today plus 45 at end of day, labelled "45 天".
            Field<RadioButton>("_rbDays").Checked = true;
            Field<NumericUpDown>("_numDays").Value = 45;
            Assert.Equal("到期日：" + Day(45) + " 23:59:59（45 天）", Field<Label>("_lblExpire").Text);
            Field<RadioButton>("_rbDate").Checked = true;
            Field<DateTimePicker>("_dtExpire").Value = DateTime.Today.AddDays(10);
            // In date mode only the prefix up to the opening bracket is checked.
            Assert.StartsWith("到期日：" + Day(10) + " 23:59:59（", Field<Label>("_lblExpire").Text);
        }

        [Fact]
        public void SignWritesVerifiedLicenseLedgerRowAndRemembersOutDir()
        {
            var outDir = Path.Combine(_home, "out");
            Field<TextBox>("_txtOutDir").Text = outDir;
            Field<TextBox>("_txtMachine").Text = "HD7K-3M9P-QX2W-8TZR-5N4C";
            Field<TextBox>("_txtCustomer").Text = "测试客户";
            Field<TextBox>("_txtRemark").Text = "首签";
            // Swaps the form's settings for ones whose KeyPath is the development private key, so
            // signing uses the key that matches the built-in public key.
            typeof(MainForm).GetField("_cfg", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(_form, new AppSettings { KeyPath = LicensingTests.DevKeyPath });

            // The button is found by its exact text, which includes a space.
            All(_form).OfType<Button>().Single(b => b.Text == "签 发").PerformClick();

            var file = Assert.Single(Directory.GetFiles(outDir));
            // The file name joins the customer and the expiry date as yyyyMMdd.
            Assert.Equal("license_测试客户_" + DateTime.Today.AddMonths(12).ToString("yyyyMMdd") + ".lic", Path.GetFileName(file));
            var check = LicenseVerifier.Verify(File.ReadAllText(file), "HD7K-3M9P-QX2W-8TZR-5N4C");
            Assert.True(check.Ok, check.Reason);
            // A ledger opened with null finds the row written by the form.
            var row = Assert.Single(new LicenseLedger(null).Query("首签"));
            Assert.Equal(file, row.FilePath);
            Assert.Equal(LicenseVerifier.PayloadHash(File.ReadAllText(file)), row.PayloadHash);
            Assert.Equal(1, Field<DataGridView>("_grid").Rows.Count);
            Assert.StartsWith("签发成功", Field<RichTextBox>("_txtResult").Text);
            // The output folder chosen for signing is saved to the settings.
            Assert.Equal(outDir, AppSettings.Load().OutDir);
        }

        [Fact]
        public void SettingsAreKeptAcrossRestart()
        {
            // Typing into the issuer and kid boxes is enough for AppSettings.Load to return those
            // values after a second form is built.
            Field<TextBox>("_txtIssuedBy").Text = "梅尔瑞提亚";
            Field<TextBox>("_txtKid").Text = "LIC-2027";
            using var again = new MainForm();
            Assert.Equal("梅尔瑞提亚", AppSettings.Load().IssuedBy);
            Assert.Equal("LIC-2027", AppSettings.Load().Kid);
        }
    }
}
