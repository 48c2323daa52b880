/*
 * Builds a bilingual setup guide window that lists seven configuration steps, then offers buttons
 * to open the report folder, open the application data folder, or close. The constructor stacks
 * every control with one running y value, which it passes by reference to AddStep so each step
 * pushes later controls down. Every visible string passes through L, which picks English or
 * Chinese from a flag cached before any label is created.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// A fixed-layout setup window. Controls are placed top-down by a running y offset, and the
    /// text language is chosen once at construction.
    /// </summary>
    public class FirstRunGuideForm : Form
    {
        private readonly bool _isChineseUi;

        public FirstRunGuideForm()
        {
            // This must be assigned before the first L call on the next line; otherwise the
            // default false would make the title English whatever the UI language.
            _isChineseUi = UiLanguageService.IsChinese;
            this.Text = L("First-run Setup Guide", "首次配置向导");
            Size = new Size(580, 560);
            StartPosition = FormStartPosition.CenterScreen;
            this.AutoScroll = true;

            // AddStep advances y by 72 per step (22 title + 50 body), so the buttons land below
            // the seventh step.
            int y = 20;

            var lblTitle = new Label
            {
                Text = "IxdeVel Copilot for Trados Studio - " + L("First-run Setup", "首次配置"),
                Location = new Point(20, y),
                Font = new Font(this.Font, FontStyle.Bold),
                AutoSize = true,
                ForeColor = Color.DarkBlue
            };
            this.Controls.Add(lblTitle);
            // The 40px gap under the bold heading is larger than the 22px AddStep leaves under
            // step titles, so the first step starts at y = 60.
            y += 40;

            // Steps appear in call order, because each call places its labels at the current y and
            // then advances it.
            AddStep(
                L("1. Open IxdeVel Copilot AI QA Batch Task", "1. 进入 IxdeVel Copilot AI QA 批任务"),
                L("In project batch tasks, select IxdeVel Copilot AI QA and click Settings.", "在项目批任务中选择 IxdeVel Copilot AI QA，点击“设置”。"),
                ref y);
            AddStep(
                L("2. Configure AI Model API", "2. 配置 AI 模型 API"),
                L("Enter model API settings (Base URL / API Key / Model) and run the health check.", "填写模型 API（Base URL / API Key / 模型），然后执行连接健康检查。"),
                ref y);
            AddStep(
                L("3. Set Processing Scope", "3. 设置处理范围"),
                L("Choose segment statuses, 100%/CM skip policy, and whether to keep confirmation levels.", "选择处理的句段状态、是否跳过 100%/CM、是否保持确认状态。"),
                ref y);
            AddStep(
                L("4. Configure IxdeVel Copilot AI QA Rules", "4. 配置 IxdeVel Copilot AI QA 检查项"),
                L("Open IxdeVel Copilot AI QA rules/templates to set project template, suppression rules, report retention and native-overlap policy.", "在“IxdeVel Copilot AI QA 规则/模板”设置项目模板、误报抑制、报告保留和原生重叠策略。"),
                ref y);
            AddStep(
                L("5. Run Native Verifiers First", "5. 先跑原生验证"),
                L("Before delivery, run Trados native QA Checker, Tag Verifier, Term Verifier and spell check.", "交付前建议先运行 Trados 原生 QA Checker、Tag Verifier、Term Verifier 和拼写检查。"),
                ref y);
            AddStep(
                L("6. Run IxdeVel Copilot AI QA", "6. 再跑 IxdeVel Copilot AI QA"),
                L("Review Messages and export HTML/CSV/JSON reports for PM handoff.", "查看 Trados Messages，同时导出 HTML/CSV/JSON 报告用于交付汇总。"),
                ref y);
            AddStep(
                L("7. Use Auto-apply Carefully", "7. 谨慎启用自动修订"),
                L("Auto-apply is off by default. Even when enabled, tracked changes still require human acceptance/rejection.", "自动修订默认关闭；开启后写入修订痕迹，仍需人工接受/拒绝。"),
                ref y);

            // Trace: y starts at 20 and becomes 60 after the heading. Seven steps of 72 bring it
            // to 564, so all three buttons sit at 574 and end at 606, beyond the 560px window
            // height. AutoScroll, set above, lets the user scroll down to them.
            var btnReports = new Button
            {
                Text = L("Open Reports Folder", "打开报告目录"),
                Location = new Point(80, y + 10),
                Width = 150,
                Height = 32
            };
            // The directory is resolved on each click. No try/catch wraps the call, so an
            // exception from resolving, creating or opening the folder propagates out of the click
            // handler.
            btnReports.Click += (s, e) =>
            {
                OpenFolder(AIQAReportManager.GetReportDirectory());
            };
            this.Controls.Add(btnReports);

            var btnLog = new Button
            {
                Text = L("Open Config Folder", "打开配置目录"),
                Location = new Point(240, y + 10),
                Width = 150,
                Height = 32
            };
            // This opens the directory from ProductBranding.GetAppDataDirectory, which OpenFolder
            // creates first if it is absent.
            btnLog.Click += (s, e) =>
            {
                OpenFolder(ProductBranding.GetAppDataDirectory());
            };
            this.Controls.Add(btnLog);

            var btnClose = new Button
            {
                Text = L("Close", "关闭"),
                Location = new Point(400, y + 10),
                Width = 90,
                Height = 32
            };
            btnClose.Click += (s, e) => Close();
            this.Controls.Add(btnClose);
        }

        /// <summary>
        /// The body label has a fixed 500x42 size, so body text longer than about two lines is
        /// clipped.
        /// </summary>
        private void AddStep(string title, string body, ref int y)
        {
            var lblTitle = new Label
            {
                Text = title,
                Location = new Point(20, y),
                Font = new Font(this.Font, FontStyle.Bold),
                AutoSize = true
            };
            this.Controls.Add(lblTitle);
            // 22px clears one line of the bold, auto-sized title before the body starts.
            y += 22;

            var lblBody = new Label
            {
                Text = body,
                Location = new Point(38, y),
                Width = 500,
                Height = 42
            };
            this.Controls.Add(lblBody);
            // 50 is the body's 42px height plus an 8px gap before the next step title.
            y += 50;
        }

        /// <summary>
        /// The folder is created first so Explorer does not open on a missing path.
        /// </summary>
        private static void OpenFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            // Explorer receives the folder path as its argument; Process.Start returns without
            // waiting for the Explorer window.
            System.Diagnostics.Process.Start("explorer.exe", folder);
        }

        /// <summary>
        /// Both arguments are built at every call site, even though only one is shown.
        /// </summary>
        private string L(string english, string chinese)
        {
            return _isChineseUi ? chinese : english;
        }
    }
}
