/*
 * A four-tab WinForms window for issuing licenses, keeping a ledger of them, checking .lic files
 * and holding the issuer's settings. Signing reads the private key from the path stored in the
 * shared AppSettings. It builds a SignRequest from the form, signs and serializes it with
 * LicenseSigner, and verifies the result with LicenseVerifier before anything touches disk. Only
 * then does it write the file and add a LicenseRecord to the ledger. The ledger grid keeps each
 * row's record in its Tag so the re-issue action can sign it again. Settings edits are written
 * back through AppSettings.Save as soon as they change, so the next signing picks them up without
 * a restart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Melritia.Infrastructure.Licensing;

namespace Melritia.LicenseTool.Gui
{
    /// <summary>
    /// 许可证签发工具 · 主窗口。
    ///
    /// 界面：
    ///   · ① 签发 —— 机器码 + 客户名称 + 授权期 + 输出目录，点「签发」即落盘并入库
    ///   · ② 台账 —— 每张签发过的许可证：谁、哪台机器、什么时候到期；可筛选、导出
    ///   · ③ 校验 —— 选一个 .lic 文件看签发信息（签发方自己核对年费、核对机器码用）
    ///   · ④ 设置 —— 私钥路径、签发方名称、kid（不用反复选）
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Ledger used by every tab; its DbPath is shown in the status bar and on the settings tab,
        /// and its Query, Add and ExportCsv back the grid, the signing flow and the CSV export.
        /// </summary>
        private readonly LicenseLedger _ledger = new(null);
        /// <summary>
        /// Mutable settings shared by all tabs; signing and re-issue read KeyPath, Kid, IssuedBy
        /// and OutDir from here at click time rather than from the settings text boxes.
        /// </summary>
        private AppSettings _cfg;

        // ① 签发
        private TextBox _txtMachine = null!, _txtCustomer = null!, _txtSerial = null!, _txtRemark = null!, _txtOutDir = null!;
        /// <summary>
        /// These null-forgiving control fields are all assigned by the Build*Tab methods, which the
        /// constructor runs before any event can fire.
        /// </summary>
        private NumericUpDown _numMonths = null!, _numDays = null!;
        private RadioButton _rbMonths = null!, _rbDays = null!, _rbDate = null!;
        private DateTimePicker _dtFrom = null!, _dtExpire = null!;
        private Label _lblExpire = null!;
        private RichTextBox _txtResult = null!;

        // ② 台账
        private DataGridView _grid = null!;
        private TextBox _txtSearch = null!;
        private Label _lblCount = null!;

        // ③ 校验
        private TextBox _txtVerifyFile = null!, _txtVerifyMachine = null!;
        private RichTextBox _txtVerifyOut = null!;

        // ④ 设置
        private TextBox _txtKeyPath = null!, _txtIssuedBy = null!, _txtKid = null!;
        private ToolStripStatusLabel _lblDbPath = null!;

        public MainForm()
        {
            // Settings are loaded before the tabs are built because the builders seed text boxes
            // from _cfg (output directory, key path, issuer, kid).
            _cfg = AppSettings.Load();

            Text = "任免上会系统 · 许可证签发工具  v1.0";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(900, 660);
            MinimumSize = new Size(860, 620);
            BackColor = Color.FromArgb(247, 245, 242);

            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 6) };
            tabs.TabPages.Add(BuildSignTab());
            tabs.TabPages.Add(BuildLedgerTab());
            tabs.TabPages.Add(BuildVerifyTab());
            tabs.TabPages.Add(BuildSettingsTab());
            Controls.Add(tabs);

            var status = new StatusStrip { SizingGrip = false };
            _lblDbPath = new ToolStripStatusLabel { Text = "台账：" + _ledger.DbPath };
            status.Items.Add(_lblDbPath);
            Controls.Add(status);

            // Filling the grid and the expiry label waits for Load so every control referenced by
            // RefreshLedger and ComputeExpire already exists.
            Load += (_, _) => { RefreshLedger(); UpdateExpireLabel(); };
            // Closing the window saves the settings once more, covering values such as OutDir that
            // only change inside DoSign.
            FormClosed += (_, _) => _cfg.Save();
        }

        // ============================================================ 公共构件

        private static Label Lbl(string text, int x, int y, int w = 88) => new()
        {
            Text = text, Left = x, Top = y + 4, Width = w,
            ForeColor = Color.FromArgb(92, 88, 84),
            TextAlign = ContentAlignment.MiddleLeft
        };

        /// <summary>
        /// Lbl adds 4 pixels to its top so a label placed at the same y as a Txt box lines up with
        /// the box's text.
        /// </summary>
        private static TextBox Txt(int x, int y, int w, string val = "") => new()
        {
            Left = x, Top = y, Width = w, Text = val, BorderStyle = BorderStyle.FixedSingle
        };

        /// <summary>
        /// Creates a system-styled button and wires the given handler to Click, so each caller
        /// supplies its action inline as a lambda.
        /// </summary>
        private static Button Btn(string text, int x, int y, int w, int h, EventHandler onClick)
        {
            var b = new Button
            {
                Text = text, Left = x, Top = y, Width = w, Height = h,
                FlatStyle = FlatStyle.System, Cursor = Cursors.Hand
            };
            b.Click += onClick;
            return b;
        }

        private void Info(string msg) => MessageBox.Show(this, msg, "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        private void Warn(string msg) => MessageBox.Show(this, msg, "需要注意", MessageBoxButtons.OK, MessageBoxIcon.Warning);

        // ============================================================ ① 签发

        private TabPage BuildSignTab()
        {
            var page = new TabPage("① 签发许可证") { BackColor = Color.FromArgb(252, 251, 249), Padding = new Padding(16) };

            // 机器码
            page.Controls.Add(Lbl("机器码", 16, 20));
            _txtMachine = Txt(104, 18, 400);
            // Characters typed into the machine code box are shown upper-cased.
            _txtMachine.CharacterCasing = CharacterCasing.Upper;
            page.Controls.Add(_txtMachine);
            page.Controls.Add(Btn("粘贴", 512, 16, 62, 27, (_, _) =>
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard, so the failure becomes a warning instead of an unhandled exception.
                try { _txtMachine.Text = Clipboard.GetText().Trim(); }
                catch { Warn("读取剪贴板失败，请手工粘贴。"); }
            }));
            page.Controls.Add(Btn("取本机", 580, 16, 76, 27, (_, _) =>
            {
                try
                {
                    // Collect returns both the code and a Degraded flag. When some hardware data
                    // was unavailable, the code is still filled in, but the user is told it came
                    // from fewer sources.
                    var r = MachineCode.Collect();
                    _txtMachine.Text = r.Code;
                    if (r.Degraded) Info("本机有硬件信息取不到（精简系统或 WMI 被禁用），已按可用项计算：\n" + r.Code);
                }
                catch (Exception ex) { Warn("读取本机机器码失败：" + ex.Message); }
            }));
            page.Controls.Add(new Label
            {
                Left = 664, Top = 22, Width = 210, ForeColor = Color.FromArgb(140, 134, 128),
                Text = "客户在后台「授权管理」页可直接复制",
                Font = new Font(Font.FontFamily, 8.5f)
            });

            // 客户名
            page.Controls.Add(Lbl("客户名称", 16, 58));
            _txtCustomer = Txt(104, 56, 470);
            page.Controls.Add(_txtCustomer);

            // 许可证号
            page.Controls.Add(Lbl("许可证号", 16, 96));
            // Each sign tab starts with a fresh serial. DoSign replaces it after every successful
            // issue, and the button below regenerates it on demand.
            _txtSerial = Txt(104, 94, 300, NewSerial());
            page.Controls.Add(_txtSerial);
            page.Controls.Add(Btn("重新生成", 412, 92, 82, 27, (_, _) => _txtSerial.Text = NewSerial()));

            // 授权期
            page.Controls.Add(Lbl("授权期", 16, 136));
            // The three radio buttons share one parent, so exactly one duration mode is checked;
            // ComputeExpire tests months first, then days, and otherwise falls back to the
            // explicit date.
            _rbMonths = new RadioButton { Text = "按月", Left = 104, Top = 138, Width = 60, Checked = true };
            _numMonths = new NumericUpDown { Left = 166, Top = 136, Width = 64, Minimum = 1, Maximum = 60, Value = 12 };
            _rbDays = new RadioButton { Text = "按天", Left = 244, Top = 138, Width = 60 };
            _numDays = new NumericUpDown { Left = 306, Top = 136, Width = 64, Minimum = 1, Maximum = 3650, Value = 30 };
            _rbDate = new RadioButton { Text = "指定到期日", Left = 386, Top = 138, Width = 96 };
            _dtExpire = new DateTimePicker
            {
                Left = 486, Top = 136, Width = 132,
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd"
            };
            page.Controls.AddRange(new Control[] { _rbMonths, _numMonths, _rbDays, _numDays, _rbDate, _dtExpire });
            // One shared handler recomputes the expiry preview whenever the mode, either count,
            // the target date or the start date changes.
            EventHandler refresh = (_, _) => UpdateExpireLabel();
            _rbMonths.CheckedChanged += refresh; _rbDays.CheckedChanged += refresh; _rbDate.CheckedChanged += refresh;
            _numMonths.ValueChanged += refresh; _numDays.ValueChanged += refresh;
            _dtExpire.ValueChanged += refresh;

            // 生效日
            page.Controls.Add(Lbl("生效日", 16, 174));
            _dtFrom = new DateTimePicker
            {
                Left = 104, Top = 172, Width = 132,
                Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd",
                Value = DateTime.Today
            };
            _dtFrom.ValueChanged += refresh;
            page.Controls.Add(_dtFrom);
            _lblExpire = new Label
            {
                Left = 252, Top = 176, Width = 600, ForeColor = Color.FromArgb(30, 90, 60),
                Text = "到期日：-"
            };
            page.Controls.Add(_lblExpire);

            // 备注
            page.Controls.Add(Lbl("备注", 16, 212));
            _txtRemark = Txt(104, 210, 470);
            page.Controls.Add(_txtRemark);

            // 输出目录
            page.Controls.Add(Lbl("输出目录", 16, 250));
            // Pre-filled from the last directory DoSign used successfully; an empty box makes
            // DoSign fall back to a folder on the desktop.
            _txtOutDir = Txt(104, 248, 400, _cfg.OutDir);
            page.Controls.Add(_txtOutDir);
            page.Controls.Add(Btn("选择…", 512, 246, 62, 27, (_, _) =>
            {
                using var dlg = new FolderBrowserDialog { Description = "选择许可证文件保存目录" };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    _txtOutDir.Text = dlg.SelectedPath;
            }));

            // 操作
            page.Controls.Add(Btn("签 发", 104, 288, 132, 36, (_, _) => DoSign()));
            page.Controls.Add(Btn("打开输出目录", 248, 288, 116, 36, (_, _) => OpenDir(_txtOutDir.Text)));

            // 结果
            _txtResult = new RichTextBox
            {
                Left = 16, Top = 336, Width = 856, Height = 250,
                ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, Font = new Font("Consolas", 9.5f),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
            };
            page.Controls.Add(_txtResult);

            return page;
        }

        /// <summary>
        /// The serial is the fixed prefix plus the local date and time to the second, so two
        /// serials generated within the same second are identical.
        /// </summary>
        private static string NewSerial() => "MELRITIA-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");

        /// <summary>
        /// Uses only the date part of the start picker, i.e. midnight, interpreted with this
        /// machine's local offset by the DateTimeOffset constructor.
        /// </summary>
        private DateTimeOffset ComputeNotBefore() => new DateTimeOffset(_dtFrom.Value.Date);

        /// <summary>按当前选择计算到期时刻（本地日 23:59:59）。</summary>
        private (DateTimeOffset expire, string period) ComputeExpire()
        {
            // All three branches measure from the same midnight start, so the preview label and
            // DoSign agree as long as the pickers are unchanged between the two calls.
            var notBefore = ComputeNotBefore();
            if (_rbMonths.Checked)
            {
                var m = (int)_numMonths.Value;
                // The months branch leaves both the end moment and the period wording to
                // LicenseSigner.
                return (LicenseSigner.ExpireByMonths(notBefore, m), LicenseSigner.PeriodText(m));
            }
            if (_rbDays.Checked)
            {
                var d = (int)_numDays.Value;
                // With start day D and 30 days, AddDays gives midnight of D+30. Adding one day and
                // subtracting one second lands on 23:59:59 of D+30, labelled "30 天".
                var expire = new DateTimeOffset(notBefore.AddDays(d).Date.AddDays(1).AddSeconds(-1));
                return (expire, d + " 天");
            }
            // 指定日期：到这一天结束
            var date = _dtExpire.Value.Date;
            var e = new DateTimeOffset(date.AddDays(1).AddSeconds(-1));
            // Picking day D+9 from start D gives 9 days 23:59:59, which rounds to 10, so the label
            // counts the start day as well. A target before the start gives a zero or negative
            // count here; DoSign rejects that case.
            var days = (int)Math.Round((e - notBefore).TotalDays);
            return (e, days + " 天");
        }

        /// <summary>
        /// Only the input belonging to the checked mode is enabled, so the inactive counts and the
        /// date cannot be edited while they are ignored.
        /// </summary>
        private void UpdateExpireLabel()
        {
            _numMonths.Enabled = _rbMonths.Checked;
            _numDays.Enabled = _rbDays.Checked;
            _dtExpire.Enabled = _rbDate.Checked;
            try
            {
                // Any exception while computing the expiry becomes a fixed hint in the label
                // rather than an error dialog, since this runs on every value change.
                var (e, period) = ComputeExpire();
                _lblExpire.Text = "到期日：" + e.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") +
                                  "（" + period + "）";
            }
            catch { _lblExpire.Text = "到期日：请检查日期设置"; }
        }

        /// <summary>
        /// Checks run cheapest first: key file present, machine code of at least 10 characters,
        /// customer non-empty, then the dates. Each failure warns and returns before the key is
        /// read or anything is written.
        /// </summary>
        private void DoSign()
        {
            var keyPath = _cfg.KeyPath;
            if (string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
            {
                Warn("还没指定私钥文件。\n\n请到「④ 设置」页选择 private.txt（签发用的私钥）。");
                return;
            }

            var machine = _txtMachine.Text.Trim();
            // The length test only rejects obviously short input; the real binding check happens
            // in the self-verification after signing.
            if (machine.Length < 10)
            {
                Warn("请填写客户机上报的机器码（形如 HD7K-3M9P-QX2W-8TZR-5N4C）。");
                return;
            }
            var customer = _txtCustomer.Text.Trim();
            if (customer.Length == 0) { Warn("请填写客户名称。"); return; }

            DateTimeOffset expire;
            string period;
            try { (expire, period) = ComputeExpire(); }
            catch (Exception ex) { Warn("日期设置有误：" + ex.Message); return; }
            var notBefore = ComputeNotBefore();
            // An expiry equal to or before the start is refused, which catches an explicit end
            // date chosen before the start day.
            if (expire <= notBefore) { Warn("到期日必须晚于生效日。"); return; }

            try
            {
                // The key file is trimmed so a trailing newline in the text file is not passed to
                // the signer.
                var priv = File.ReadAllText(keyPath).Trim();
                var req = new SignRequest
                {
                    MachineCode = machine,
                    Customer = customer,
                    Serial = _txtSerial.Text.Trim(),
                    NotBefore = notBefore,
                    ExpireAt = expire,
                    PeriodText = period,
                    Kid = _cfg.Kid,
                    IssuedBy = _cfg.IssuedBy,
                    Remark = _txtRemark.Text.Trim()
                };

                // Sign returns both the envelope to serialize and an info object; the info values,
                // not the form inputs, are what go into the file name, the ledger and the result
                // text.
                var (env, info) = LicenseSigner.Sign(priv, req);
                var json = LicenseSigner.Serialize(env);

                // 自检：确保签出来的文件一定能过验签（防止密钥配对错误这种原地爆炸的场景）
                var check = LicenseVerifier.Verify(json, machine);
                // Verification runs against the exact JSON about to be written, so a failing
                // license leaves no file, no ledger row and no change to the saved settings.
                if (!check.Ok)
                {
                    Warn("签发后自检未通过，已放弃保存：\n" + check.Reason);
                    return;
                }

                // 落盘
                var outDir = _txtOutDir.Text.Trim();
                if (outDir.Length == 0)
                    outDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "许可证");
                // CreateDirectory does nothing if the folder exists and creates any missing
                // parents, so a new output path typed by hand works.
                Directory.CreateDirectory(outDir);
                // Two licenses with the same sanitized customer name and expiry day get the same
                // file name, and WriteAllText replaces the earlier file; the ledger keeps both
                // records with their paths.
                var fileName = "license_" + SafeFileName(customer) + "_" +
                               info.ExpireAt.LocalDateTime.ToString("yyyyMMdd") + ".lic";
                var path = Path.Combine(outDir, fileName);
                // UTF8Encoding(false) writes the license JSON without a byte-order mark.
                File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));

                // 入台账
                _ledger.Add(new LicenseRecord
                {
                    Serial = info.Serial, MachineCode = info.MachineCode, Customer = info.Customer,
                    Kid = req.Kid, NotBefore = info.NotBefore, ExpireAt = info.ExpireAt,
                    PeriodText = info.PeriodText, IssuedAt = info.IssuedAt, Seats = info.Seats,
                    Remark = info.Remark, FilePath = path,
                    PayloadHash = LicenseVerifier.PayloadHash(json)
                });

                // 记住输出目录
                _cfg.OutDir = outDir;
                // The directory is saved only after a successful issue, so a failed attempt never
                // replaces the remembered directory.
                _cfg.Save();

                // 重新生成许可证号，方便连续签发
                _txtSerial.Text = NewSerial();

                _txtResult.Text =
                    "签发成功\r\n" +
                    "────────────────────────────\r\n" +
                    "客户名称： " + info.Customer + "\r\n" +
                    "许可证号： " + info.Serial + "\r\n" +
                    "机 器 码： " + info.MachineCode + "\r\n" +
                    "有 效 期： " + info.NotBefore.LocalDateTime.ToString("yyyy-MM-dd") + " 至 " +
                                    info.ExpireAt.LocalDateTime.ToString("yyyy-MM-dd") + "（" + info.PeriodText + "）\r\n" +
                    "签发时间： " + info.IssuedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss") + "\r\n" +
                    "签 发 方： " + info.IssuedBy + "（kid=" + req.Kid + "）\r\n" +
                    "摘    要： " + LicenseVerifier.PayloadHash(json) + "\r\n" +
                    "────────────────────────────\r\n" +
                    "文件已保存：\r\n" + path + "\r\n\r\n" +
                    "自检：SM2 验签通过、机器码匹配 ✔\r\n\r\n" +
                    "把这个 .lic 文件发给客户，在后台「系统与审计 → 授权管理」导入即可。";

                // Refreshing with no keyword shows the full ledger, even if the ledger tab was
                // filtered before.
                RefreshLedger();

                // 把路径放进剪贴板，方便直接粘贴到邮件
                try { Clipboard.SetText(path); } catch { }
            }
            catch (Exception ex) { Warn("签发失败：\n" + ex.Message); }
        }

        /// <summary>
        /// Each character that is invalid in a file name becomes an underscore, then the result is
        /// trimmed. Longer names keep their first 40 characters, and a name left empty becomes
        /// "customer". For example, "A/B Co" turns into "A_B Co".
        /// </summary>
        private static string SafeFileName(string s)
        {
            var bad = Path.GetInvalidFileNameChars();
            var chars = new System.Text.StringBuilder();
            foreach (var ch in s) chars.Append(bad.Contains(ch) ? '_' : ch);
            var t = chars.ToString().Trim();
            return t.Length > 40 ? t[..40] : (t.Length == 0 ? "customer" : t);
        }

        private void OpenDir(string dir)
        {
            try
            {
                // A missing directory is reported instead of letting Explorer open some default
                // location.
                if (!Directory.Exists(dir)) { Warn("目录不存在：" + dir); return; }
                // The path is wrapped in quotes so folders with spaces reach explorer.exe as one
                // argument.
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Warn("打开目录失败：" + ex.Message); }
        }

        // ============================================================ ② 台账

        private TabPage BuildLedgerTab()
        {
            var page = new TabPage("② 许可证台账") { BackColor = Color.FromArgb(252, 251, 249), Padding = new Padding(12) };

            var bar = new Panel { Dock = DockStyle.Top, Height = 44 };
            bar.Controls.Add(new Label { Text = "查询", Left = 4, Top = 12, Width = 40, ForeColor = Color.FromArgb(92, 88, 84) });
            _txtSearch = new TextBox { Left = 44, Top = 8, Width = 240, BorderStyle = BorderStyle.FixedSingle };
            bar.Controls.Add(_txtSearch);
            // The search keyword is passed to the ledger's Query as typed; "显示全部" clears the box
            // first so the later export and re-issue refresh also see an empty keyword.
            bar.Controls.Add(Btn("查询", 292, 6, 62, 28, (_, _) => RefreshLedger(_txtSearch.Text)));
            bar.Controls.Add(Btn("显示全部", 360, 6, 80, 28, (_, _) => { _txtSearch.Text = ""; RefreshLedger(); }));
            bar.Controls.Add(Btn("导出 CSV", 448, 6, 86, 28, (_, _) => ExportCsv()));
            bar.Controls.Add(Btn("重新导出选中", 542, 6, 110, 28, (_, _) => ReExportSelected()));
            _lblCount = new Label { Left = 664, Top = 12, Width = 210, ForeColor = Color.FromArgb(110, 104, 98), Text = "" };
            bar.Controls.Add(_lblCount);
            page.Controls.Add(bar);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
                ReadOnly = true, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
            };
            // Fixed columns take a pixel width. The other three share the remaining width by
            // weight: the customer column gets 150 of every 255 parts, about 59%.
            Col("Serial", "许可证号", 130, true);
            Col("Customer", "客户名称", 150);
            Col("MachineCode", "机器码", 130, true);
            Col("Period", "授权期", 50);
            Col("NotBefore", "生效日", 65, true);
            Col("Expire", "到期日", 65, true);
            Col("Status", "状态", 55);
            Col("Issued", "签发时间", 90, true);
            page.Controls.Add(_grid);
            _grid.BringToFront();   // Fill 的表格须在 z 序最前，否则被顶部查询栏盖住表头和第一行

            return page;
        }

        /// <summary>
        /// The fill argument means pixels when fixedWidth is true and a relative FillWeight
        /// otherwise.
        /// </summary>
        private void Col(string name, string header, int fill, bool fixedWidth = false)
        {
            var c = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, ReadOnly = true };
            if (fixedWidth)
            {
                c.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                c.Width = fill;
            }
            else
            {
                c.FillWeight = fill;
            }
            _grid.Columns.Add(c);
        }

        /// <summary>
        /// A null or blank keyword lists every record; the count label adds the filtered note only
        /// when a keyword was given.
        /// </summary>
        private void RefreshLedger(string? keyword = null)
        {
            try
            {
                var rows = _ledger.Query(keyword);
                _grid.Rows.Clear();
                foreach (var r in rows)
                {
                    int idx = _grid.Rows.Add(r.Serial, r.Customer, r.MachineCode, r.PeriodText,
                        r.NotBeforeText, r.ExpireText, r.StatusText, r.IssuedText);
                    // The whole record rides on the row's Tag so ReExportSelected can rebuild a
                    // request without another ledger lookup.
                    _grid.Rows[idx].Tag = r;
                    var cell = _grid.Rows[idx].Cells["Status"];
                    // Colours are chosen by exact status text from the ledger; any other status
                    // keeps the default colour.
                    if (r.StatusText == "已过期") cell.Style.ForeColor = Color.Firebrick;
                    else if (r.StatusText == "即将到期") cell.Style.ForeColor = Color.DarkOrange;
                    else if (r.StatusText == "有效") cell.Style.ForeColor = Color.SeaGreen;
                }
                _lblCount.Text = "共 " + rows.Count + " 条" + (string.IsNullOrWhiteSpace(keyword) ? "" : "（已筛选）");
            }
            catch (Exception ex) { Warn("读取台账失败：" + ex.Message); }
        }

        private void ExportCsv()
        {
            try
            {
                using var dlg = new SaveFileDialog
                {
                    Filter = "CSV 文件|*.csv",
                    FileName = "许可证台账_" + DateTime.Now.ToString("yyyyMMdd") + ".csv"
                };
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The current search text is handed to the ledger's CSV export. The file is
                // written with a UTF-8 byte-order mark, which lets spreadsheet programs recognise
                // the encoding of the Chinese headers and names.
                File.WriteAllText(dlg.FileName, _ledger.ExportCsv(_txtSearch.Text), new System.Text.UTF8Encoding(true));
                Info("已导出：\n" + dlg.FileName);
            }
            catch (Exception ex) { Warn("导出失败：" + ex.Message); }
        }

        /// <summary>把选中的台账记录按原机器码、原到期日、原 kid 再签一份。</summary>
        private void ReExportSelected()
        {
            if (_grid.SelectedRows.Count == 0) { Warn("请先在表格里选中一条记录。"); return; }
            // A selected row without a LicenseRecord in its Tag ends the action silently.
            if (_grid.SelectedRows[0].Tag is not LicenseRecord r) return;

            var keyPath = _cfg.KeyPath;
            if (string.IsNullOrWhiteSpace(keyPath) || !File.Exists(keyPath))
            {
                Warn("重新签发需要私钥文件，请先到「④ 设置」页指定。");
                return;
            }
            if (MessageBox.Show(this,
                    "将按台账记录重新签发一份许可证：\n\n" +
                    "客户：" + r.Customer + "\n" +
                    "机器码：" + r.MachineCode + "\n" +
                    "到期：" + r.ExpireText + "\n\n（签发时间会更新为现在，其余不变）\n\n继续吗？",
                    "重新签发", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;

            try
            {
                // Serial, start, expiry, kid and remark come from the stored record, while
                // IssuedBy comes from the current settings, so a renamed issuer appears on the
                // re-issued file.
                var req = new SignRequest
                {
                    MachineCode = r.MachineCode, Customer = r.Customer, Serial = r.Serial,
                    NotBefore = r.NotBefore, ExpireAt = r.ExpireAt, PeriodText = r.PeriodText,
                    Kid = r.Kid, IssuedBy = _cfg.IssuedBy, Remark = r.Remark
                };
                // The key path is checked for existence above, but the key file is read only here,
                // after the user confirms.
                var (env, info) = LicenseSigner.Sign(File.ReadAllText(keyPath).Trim(), req);
                var json = LicenseSigner.Serialize(env);
                // The target folder comes from the saved OutDir, not from the sign tab's text box,
                // with the same desktop fallback DoSign uses.
                var outDir = string.IsNullOrWhiteSpace(_cfg.OutDir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "许可证")
                    : _cfg.OutDir;
                Directory.CreateDirectory(outDir);
                var path = Path.Combine(outDir, "license_" + SafeFileName(r.Customer) + "_" +
                                                info.ExpireAt.LocalDateTime.ToString("yyyyMMdd") + ".lic");
                File.WriteAllText(path, json, new System.Text.UTF8Encoding(false));
                // Re-issuing adds a new ledger record with the new issue time; the original record
                // stays, so the ledger can hold several rows for one serial.
                _ledger.Add(new LicenseRecord
                {
                    Serial = info.Serial, MachineCode = info.MachineCode, Customer = info.Customer,
                    Kid = r.Kid, NotBefore = info.NotBefore, ExpireAt = info.ExpireAt,
                    PeriodText = info.PeriodText, IssuedAt = info.IssuedAt, Seats = info.Seats,
                    Remark = info.Remark, FilePath = path,
                    PayloadHash = LicenseVerifier.PayloadHash(json)
                });
                // Refreshing with the current search text keeps the user's filter after the new
                // row is added.
                RefreshLedger(_txtSearch.Text);
                Info("已重新签发并保存：\n" + path);
            }
            catch (Exception ex) { Warn("重新签发失败：" + ex.Message); }
        }

        // ============================================================ ③ 校验

        private TabPage BuildVerifyTab()
        {
            var page = new TabPage("③ 校验许可证") { BackColor = Color.FromArgb(252, 251, 249), Padding = new Padding(16) };

            page.Controls.Add(Lbl("许可证文件", 16, 22, 76));
            _txtVerifyFile = Txt(100, 20, 560);
            page.Controls.Add(_txtVerifyFile);
            page.Controls.Add(Btn("选择…", 668, 18, 62, 27, (_, _) =>
            {
                using var dlg = new OpenFileDialog { Filter = "许可证文件|*.lic|所有文件|*.*" };
                if (dlg.ShowDialog(this) == DialogResult.OK) _txtVerifyFile.Text = dlg.FileName;
            }));
            page.Controls.Add(Btn("本机机器码", 738, 18, 100, 27, (_, _) =>
            {
                try { _txtVerifyMachine.Text = MachineCode.Collect().Code; }
                catch (Exception ex) { Warn("读取失败：" + ex.Message); }
            }));

            page.Controls.Add(Lbl("核对机器码", 16, 60, 76));
            _txtVerifyMachine = Txt(100, 58, 400);
            page.Controls.Add(_txtVerifyMachine);
            // A blank machine code box means Verify receives null, so only the signature is
            // checked.
            page.Controls.Add(new Label { Left = 512, Top = 62, Width = 330, ForeColor = Color.FromArgb(140, 134, 128), Text = "留空则只验签名，不核对机器绑定" });

            page.Controls.Add(Btn("开始校验", 100, 96, 110, 32, (_, _) => DoVerify()));

            _txtVerifyOut = new RichTextBox
            {
                Left = 16, Top = 144, Width = 856, Height = 420,
                ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White, Font = new Font("Consolas", 9.5f),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom
            };
            page.Controls.Add(_txtVerifyOut);

            return page;
        }

        private void DoVerify()
        {
            var path = _txtVerifyFile.Text.Trim();
            // File.Exists is false for an empty path too, so an empty file box gives the same
            // prompt.
            if (!File.Exists(path)) { Warn("请选择要校验的 license.lic 文件。"); return; }
            try
            {
                var json = File.ReadAllText(path);
                var machine = _txtVerifyMachine.Text.Trim();
                // Verify returns Ok, Reason, Kid and, when the payload could be read, Info; the
                // report below prints whichever parts are present.
                var r = LicenseVerifier.Verify(json, string.IsNullOrWhiteSpace(machine) ? null : machine);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine(r.Ok ? "校验通过 ✔" : "校验失败 ✖");
                sb.AppendLine("────────────────────────────");
                sb.AppendLine("原因说明： " + (r.Ok ? "签名有效" + (string.IsNullOrWhiteSpace(machine) ? "（未核对机器码）" : "，机器码匹配") : r.Reason));
                sb.AppendLine("签发方  ： " + (string.IsNullOrEmpty(r.Kid) ? "-" : r.Kid));
                // Info can be present even when Ok is false, so a rejected file still shows its
                // customer, dates and hash.
                if (r.Info != null)
                {
                    sb.AppendLine("客户名称： " + r.Info.Customer);
                    sb.AppendLine("许可证号： " + r.Info.Serial);
                    sb.AppendLine("机 器 码： " + r.Info.MachineCode);
                    sb.AppendLine("有 效 期： " + r.Info.NotBefore.LocalDateTime.ToString("yyyy-MM-dd") + " 至 " +
                                  r.Info.ExpireAt.LocalDateTime.ToString("yyyy-MM-dd") + "（" + r.Info.PeriodText + "）");
                    sb.AppendLine("签发时间： " + r.Info.IssuedAt.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    sb.AppendLine("摘    要： " + LicenseVerifier.PayloadHash(json));
                    var now = DateTimeOffset.Now;
                    // Remaining days are floored. An expiry of 23:59:59 today, checked at noon,
                    // gives 0.49 days, which reports "剩余 0 天". The value goes negative only after
                    // the expiry moment has passed.
                    int left = (int)Math.Floor((r.Info.ExpireAt - now).TotalDays);
                    // The not-yet-valid check comes first, so a future license is never reported
                    // as valid with its full day count.
                    sb.AppendLine("当前状态： " + (now < r.Info.NotBefore ? "未生效（生效日未到）"
                        : left < 0 ? "已过期" : "有效，剩余 " + left + " 天"));
                }
                sb.AppendLine("────────────────────────────");
                sb.AppendLine("文件路径： " + path);
                _txtVerifyOut.Text = sb.ToString();
            }
            catch (Exception ex) { _txtVerifyOut.Text = "校验出错：" + ex.Message; }
        }

        // ============================================================ ④ 设置

        private TabPage BuildSettingsTab()
        {
            var page = new TabPage("④ 设置") { BackColor = Color.FromArgb(252, 251, 249), Padding = new Padding(16) };

            page.Controls.Add(Lbl("私钥文件", 16, 22, 76));
            _txtKeyPath = Txt(100, 20, 560, _cfg.KeyPath);
            // The key path is read-only, so it changes only through the file dialog, which also
            // saves the setting at once.
            _txtKeyPath.ReadOnly = true;
            page.Controls.Add(_txtKeyPath);
            page.Controls.Add(Btn("选择…", 668, 18, 62, 27, (_, _) =>
            {
                using (var dlg = new OpenFileDialog { Filter = "私钥文件|*.txt|所有文件|*.*" })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _txtKeyPath.Text = dlg.FileName;
                        _cfg.KeyPath = dlg.FileName;
                        _cfg.Save();
                        Info("私钥已设置。\n\n请确认这是与程序内置公钥（kid=" + _cfg.Kid + "）配对的私钥，\n否则签出来的许可证客户导入时会提示「签名校验失败」。");
                    }
                }
            }));
            page.Controls.Add(new Label
            {
                Left = 100, Top = 52, Width = 740, Height = 34,
                ForeColor = Color.FromArgb(150, 60, 40),
                Text = "⚠ 私钥等于签发权：请勿外发、勿放共享盘、务必离线备份两份。丢失后无法再签发，\n   只能全部客户重新激活；泄露则任何人都能签发许可证。"
            });

            page.Controls.Add(Lbl("签发方名称", 16, 100, 76));
            _txtIssuedBy = Txt(100, 98, 300, _cfg.IssuedBy);
            // Issuer and kid are trimmed and saved on every keystroke, so DoSign and
            // ReExportSelected always see the latest text.
            _txtIssuedBy.TextChanged += (_, _) => { _cfg.IssuedBy = _txtIssuedBy.Text.Trim(); _cfg.Save(); };
            page.Controls.Add(_txtIssuedBy);

            page.Controls.Add(Lbl("密钥编号 kid", 16, 138, 76));
            _txtKid = Txt(100, 136, 160, _cfg.Kid);
            _txtKid.TextChanged += (_, _) => { _cfg.Kid = _txtKid.Text.Trim(); _cfg.Save(); };
            page.Controls.Add(_txtKid);
            page.Controls.Add(new Label
            {
                Left = 272, Top = 140, Width = 560, ForeColor = Color.FromArgb(140, 134, 128),
                Text = "必须与程序内置公钥的 kid 一致（当前程序为 LIC-2026），否则签出来的许可证无法通过校验。"
            });

            page.Controls.Add(Lbl("台账数据库", 16, 180, 76));
            page.Controls.Add(new TextBox
            {
                Left = 100, Top = 178, Width = 700, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                Text = _ledger.DbPath
            });
            page.Controls.Add(new Label
            {
                Left = 100, Top = 206, Width = 700, ForeColor = Color.FromArgb(140, 134, 128),
                Text = "SQLite 文件，记录每一张签发过的许可证（谁、哪台机器、什么时候、到什么时候）。\n" +
                       "备份这个文件即可对账；它不参与验签，改了也伪造不出真许可证。"
            });
            page.Controls.Add(Btn("导出台账 CSV", 100, 250, 124, 32, (_, _) => ExportCsv()));
            // An empty string is passed when the database path has no directory part, and OpenDir
            // then reports it as missing.
            page.Controls.Add(Btn("打开台账目录", 236, 250, 124, 32, (_, _) =>
                OpenDir(Path.GetDirectoryName(_ledger.DbPath) ?? "")));

            page.Controls.Add(Btn("生成新密钥对…", 100, 296, 138, 32, (_, _) => GenerateKeys()));
            page.Controls.Add(new Label
            {
                Left = 252, Top = 300, Width = 580, ForeColor = Color.FromArgb(150, 60, 40),
                Text = "仅在轮换密钥时使用：新密钥必须同步更新程序里的公钥，否则旧程序验不过新许可证。"
            });

            return page;
        }

        /// <summary>
        /// After the confirmation and folder choice, private.txt and public.txt are written as hex
        /// text into that folder, replacing files with those names. The settings' KeyPath is not
        /// changed, so signing keeps using the previous key until the new file is selected on this
        /// tab.
        /// </summary>
        private void GenerateKeys()
        {
            if (MessageBox.Show(this,
                    "生成新密钥对会改变签发身份。\n\n" +
                    "如果程序里的公钥没有同步更新，新签发的许可证将无法被客户系统接受。\n\n确定要生成吗？",
                    "生成新密钥对", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
            using (var dlg = new FolderBrowserDialog { Description = "选择新密钥保存目录" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    var kp = Sm2.GenerateKeyPair();
                    var priv = Path.Combine(dlg.SelectedPath, "private.txt");
                    var pub = Path.Combine(dlg.SelectedPath, "public.txt");
                    File.WriteAllText(priv, kp.PrivateHex, new System.Text.UTF8Encoding(false));
                    File.WriteAllText(pub, kp.PublicHex, new System.Text.UTF8Encoding(false));
                    MessageBox.Show(this,
                        "已生成并保存：\n" + priv + "\n" + pub + "\n\n" +
                        "新公钥（需写入程序的 BuiltinPublicKey.Hex）：\n" + kp.PublicHex + "\n\n" +
                        "请立即离线备份私钥。", "生成完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { Warn("生成失败：" + ex.Message); }
            }
        }
    }
}
