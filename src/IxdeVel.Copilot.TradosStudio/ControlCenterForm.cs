using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// Opens the config/log and report folders and shows the runtime status: access, feature
    /// policy and today's usage.
    /// </summary>
    public class ControlCenterForm : Form
    {
        private readonly bool _isChineseUi;

        public ControlCenterForm()
        {
            // The language is read once, so every label in this form uses the same language even
            // if the setting changes while it is open.
            _isChineseUi = UiLanguageService.IsChinese;
            Text = "IxdeVel Copilot for Trados Studio - " + L("Control Center", "控制中心");
            Size = new Size(620, 460);
            StartPosition = FormStartPosition.CenterParent;

            var btnConfig = new Button { Text = L("Open config / log folder", "打开配置/日志目录"), Location = new Point(20, 16), Width = 180, Height = 30 };
            btnConfig.Click += (s, e) => OpenFolder(ProductBranding.GetAppDataDirectory());
            Controls.Add(btnConfig);

            var btnReports = new Button { Text = L("Open AI QA report folder", "打开 AI QA 报告目录"), Location = new Point(210, 16), Width = 180, Height = 30 };
            btnReports.Click += (s, e) => OpenFolder(AIQAReportManager.GetReportDirectory());
            Controls.Add(btnReports);

            // With DialogResult set, clicking the button closes a form shown with ShowDialog.
            // AcceptButton makes Enter do the same.
            var btnClose = new Button { Text = L("Close", "关闭"), Location = new Point(490, 16), Width = 90, Height = 30, DialogResult = DialogResult.OK };
            Controls.Add(btnClose);
            AcceptButton = btnClose;

            var txtStatus = new TextBox
            {
                Location = new Point(20, 60),
                Size = new Size(560, 340),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Text = BuildStatusText()
            };
            Controls.Add(txtStatus);
        }

        private string BuildStatusText()
        {
            // Any failure while loading the config, licence, policy or usage is shown as text in
            // the box. This keeps the constructor from throwing, so the form still opens.
            try
            {
                AppConfig config = SettingsManager.LoadConfig();
                string mode = CommercialAuthResolver.ResolveEffectiveAuthMode(config.AuthMode, config.ApiKey, config.LicenseKey);
                // The licence key is passed only when the effective mode is a licence mode.
                // Otherwise the snapshot is taken for an empty key.
                LicenseLeaseDecision lease = LicenseLeaseManager.GetSnapshot(CommercialAuthModes.IsLicense(mode) ? config.LicenseKey : string.Empty);
                FeaturePolicy policy = FeaturePolicyResolver.GetCurrentPolicy(config);
                UsageMeterSnapshot today = UsageMeter.GetTodaySnapshot();
                return string.Join(Environment.NewLine, new[]
                {
                    L("Access mode: ", "访问模式：") + (string.IsNullOrWhiteSpace(mode) ? L("not set", "未设置") : mode),
                    L("License: ", "授权：") + lease.UserMessage,
                    L("Model: ", "模型：") + config.ModelName + " @ " + CommercialAuthResolver.ResolveByokBaseUrl(config),
                    "",
                    L("Policy: ", "策略：") + policy.BuildPolicySummary(),
                    "",
                    L("Today: ", "今日：") + UsageMeter.BuildTodayUsageSummary(policy),
                    L("Tokens today: ", "今日 Token：") + today.PromptTokens + " / " + today.CompletionTokens,
                    "",
                    L("Config / logs: ", "配置/日志：") + ProductBranding.GetAppDataDirectory(),
                    L("AI QA reports: ", "AI QA 报告：") + AIQAReportManager.GetReportDirectory()
                });
            }
            catch (Exception ex)
            {
                return L("Status unavailable: ", "无法读取状态：") + ex.Message;
            }
        }

        /// <summary>
        /// The folder is created first so Explorer does not open on a missing path.
        /// </summary>
        private static void OpenFolder(string folder)
        {
            Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start("explorer.exe", folder);
        }

        private string L(string english, string chinese)
        {
            return _isChineseUi ? chinese : english;
        }
    }
}
