/*
 * Builds a bilingual quick-help window with the saved configuration version, an optional plugin
 * download link, and three text sections for shortcuts, features and tips, with a close button
 * below. The constructor and AddSection advance one shared y value in turn, so the button lands
 * under whatever was added. Every localized string goes through L, which reads a language flag
 * cached at the top of the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public class HelpForm : Form
    {
        private readonly bool _isChineseUi;

        /// <summary>
        /// A fixed-layout help window. LoadConfig is called without a try/catch here, so a load
        /// failure stops the form from being built.
        /// </summary>
        public HelpForm()
        {
            // This is assigned first because L is called on the next line for the window title.
            _isChineseUi = UiLanguageService.IsChinese;
            this.Text = "IxdeVel Copilot for Trados Studio - " + L("Quick Help", "快速帮助");
            Size = new Size(560, 680);
            StartPosition = FormStartPosition.CenterScreen;
            this.AutoScroll = true;

            int y = 20;

            // Title
            var lblTitle = new Label
            {
                Text = "IxdeVel Copilot for Trados Studio " + L("User Guide", "使用指南"),
                Location = new Point(20, y),
                Font = new Font(this.Font, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Color.DarkBlue
            };
            this.Controls.Add(lblTitle);
            // The 30px step leaves room for the bold title, so the gray version line sits at y =
            // 50.
            y += 30;

            // Version
            var config = SettingsManager.LoadConfig();
            // The label joins the localized prefix with the ConfigVersion value of the loaded
            // settings.
            var lblVersion = new Label
            {
                Text = L("Current version: ", "当前版本: ") + config.ConfigVersion,
                Location = new Point(20, y),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblVersion);
            // y is 78 here, and it becomes 106 only if the download link below is added.
            y += 28;

            // The download link is omitted in internal unlimited builds, and y only advances when
            // the link is added.
            if (!LicenseLeaseManager.IsInternalUnlimitedBuild)
            {
                var lnkDownload = new LinkLabel
                {
                    Text = L("Latest plugin downloads: ", "插件最新版下载页: ") + PurchaseLauncher.DownloadPageUrl,
                    Location = new Point(20, y),
                    AutoSize = true,
                    LinkColor = Color.RoyalBlue
                };
                // The click handler passes this form to PurchaseLauncher.OpenPluginDownloadPage. A
                // LinkLabel's default link area covers the whole text, prefix included.
                lnkDownload.LinkClicked += (s, e) => PurchaseLauncher.OpenPluginDownloadPage(this);
                this.Controls.Add(lnkDownload);
                y += 28;
            }

            // Key combinations are literal text and only their descriptions are localized, so the
            // Alt + 4 line reads the same in both languages.
            AddSection(L("Shortcuts", "快捷键"), new[]
            {
                "Alt + 3   " + L("IxdeVel Copilot AI Polish (auto-switch to translate when target is empty)", "IxdeVel Copilot AI Polish（目标为空时自动切翻译）"),
                "Alt + 4   IxdeVel Copilot AI LQA",
                "Alt + 5   " + L("IxdeVel Copilot AI Explain Source", "IxdeVel Copilot AI Explain 原文解释"),
                "Alt + S   " + L("IxdeVel Copilot Settings", "IxdeVel Copilot 设置"),
                L("Right-click menu in Editor also contains all actions.", "Editor 右键菜单也可使用上述功能。")
            }, ref y);

            AddSection(L("Core Features", "核心功能"), new[]
            {
                L("IxdeVel Copilot AI Polish: improve target wording while preserving meaning and tags.", "IxdeVel Copilot AI Polish：优化译文表达并保持语义与标签。"),
                L("IxdeVel Copilot AI LQA: find grammar, spelling and terminology issues.", "IxdeVel Copilot AI LQA：检查语法、拼写和术语问题。"),
                L("IxdeVel Copilot AI Explain: explain source meaning quickly.", "IxdeVel Copilot AI Explain：快速解释原文含义。"),
                L("Project-level IxdeVel Copilot AI QA: run batch QA and export HTML/CSV/JSON reports.", "项目级 IxdeVel Copilot AI QA：批量质检并输出 HTML/CSV/JSON 报告。"),
                L("Control Center: open config/report/log folders and inspect runtime status.", "控制中心：查看配置/报告/日志目录与运行状态。")
            }, ref y);

            // The report path in tip 5 is fixed text, not taken from
            // AIQAReportManager.GetReportDirectory.
            AddSection(L("Usage Tips", "使用建议"), new[]
            {
                L("1. Configure plugin access and model API settings first (Alt+S).", "1. 首次使用先在设置页（Alt+S）配置插件授权与模型 API。"),
                L("2. Use termbase/TM references for higher consistency.", "2. 建议开启术语库/TM 参考以提升一致性。"),
                L("3. For big projects: run native Trados QA first, then IxdeVel Copilot AI QA.", "3. 大项目建议先跑 Trados 原生 QA，再跑 IxdeVel Copilot AI QA。"),
                L("4. Auto-fix writes tracked changes; still review before delivery.", "4. 自动修订会写入修订痕迹，交付前仍需人工审核。"),
                L("5. Reports are stored under %AppData%\\IxdeVel\\AI QA\\Reports.", "5. IxdeVel Copilot AI QA 报告路径：%AppData%\\IxdeVel\\AI QA\\Reports。")
            }, ref y);

            // Trace with the link: y is 106 after it, and each five-line section adds 24 + 5 × 22
            // + 8 = 142, giving 532. The button therefore sits at 542 and ends at 577, inside the
            // 680px window. Without the link, every value is 28 lower.
            var btnClose = new Button
            {
                Text = L("Close", "关闭"),
                Location = new Point(220, y + 10),
                Width = 110,
                Height = 35
            };
            btnClose.Click += (s, e) => Close();
            this.Controls.Add(btnClose);
        }

        /// <summary>
        /// Each section adds a 24px header, 22px per line and 8px of spacing; the lines auto-size
        /// and are not wrapped.
        /// </summary>
        private void AddSection(string sectionTitle, string[] lines, ref int y)
        {
            var header = new Label
            {
                Text = sectionTitle,
                Location = new Point(20, y),
                Font = new Font(this.Font, FontStyle.Bold),
                AutoSize = true
            };
            this.Controls.Add(header);
            y += 24;

            // An empty array still adds the header and the final spacing, so y advances by 32 in
            // total.
            foreach (var line in lines)
            {
                var lbl = new Label
                {
                    Text = line,
                    Location = new Point(30, y),
                    AutoSize = true
                };
                this.Controls.Add(lbl);
                y += 22;
            }
            // The 8px gap separates this section's last line from the next header or the close
            // button.
            y += 8;
        }

        /// <summary>
        /// This returns the Chinese text when the cached flag is set and the English text
        /// otherwise. The caller builds both strings on every call.
        /// </summary>
        private string L(string english, string chinese)
        {
            return _isChineseUi ? chinese : english;
        }
    }
}
