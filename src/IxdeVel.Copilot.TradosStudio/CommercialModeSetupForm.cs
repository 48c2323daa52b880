/*
 * Shows a fixed-size dialog where the user picks free or trial access, or enters a plugin license
 * key, with every caption chosen in English or Chinese. The caller reads SelectedAuthMode and
 * LicenseKey after the dialog closes. Both are set only in the OK handler, so they stay null if
 * the user picks Later. The license option starts checked when an existing key is passed in, and
 * the key box is enabled only while that option is checked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public class CommercialModeSetupForm : Form
    {
        private readonly bool _isChineseUi;
        private readonly RadioButton _rbByok;
        private readonly RadioButton _rbLicense;
        private readonly TextBox _txtLicenseKey;

        public string SelectedAuthMode { get; private set; }
        public string LicenseKey { get; private set; }

        public CommercialModeSetupForm(bool hasLegacyApiKey, string existingLicenseKey)
        {
            // Captured once here; L picks every caption from this value.
            _isChineseUi = UiLanguageService.IsChinese;
            Text = L("Plugin Access", "插件访问");
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(560, 300);

            Label title = new Label
            {
                Text = L("Choose plugin access for this machine", "请选择本机的插件授权方式"),
                Location = new Point(18, 18),
                Size = new Size(520, 24),
                Font = new Font("Microsoft YaHei", 10f, FontStyle.Bold)
            };
            Controls.Add(title);

            Label hint = new Label
            {
                Text = L("Plugin access controls feature limits. Model API settings are configured separately for AI calls.", "插件访问控制功能限制；AI 调用的模型 API 设置单独配置。"),
                Location = new Point(18, 48),
                Size = new Size(520, 54),
                ForeColor = Color.DimGray
            };
            Controls.Add(hint);

            bool hasLicense = !string.IsNullOrWhiteSpace(existingLicenseKey);
            // Despite its field name, this radio stands for Free mode: BtnOk_Click maps it to
            // Free.
            _rbByok = new RadioButton
            {
                Text = L("Use Free / Trial access", "使用免费 / 试用访问"),
                Location = new Point(24, 116),
                Size = new Size(220, 24),
                Checked = !hasLicense
            };
            Controls.Add(_rbByok);

            _rbLicense = new RadioButton
            {
                Text = L("Enter plugin license", "输入插件授权码"),
                Location = new Point(24, 148),
                Size = new Size(220, 24),
                Checked = hasLicense
            };
            Controls.Add(_rbLicense);

            Label licenseLabel = new Label { Text = L("Plugin license key:", "插件授权码："), Location = new Point(42, 182), Size = new Size(88, 20) };
            Controls.Add(licenseLabel);
            // Pre-filled with any stored key and masked with the system password character.
            _txtLicenseKey = new TextBox { Location = new Point(132, 179), Size = new Size(406, 22), UseSystemPasswordChar = true, Text = existingLicenseKey ?? string.Empty };
            Controls.Add(_txtLicenseKey);

            Button ok = new Button { Text = L("OK", "确定"), Location = new Point(356, 246), Size = new Size(80, 30), DialogResult = DialogResult.OK };
            ok.Click += BtnOk_Click;
            Controls.Add(ok);
            Button cancel = new Button { Text = L("Later", "稍后再选"), Location = new Point(446, 246), Size = new Size(90, 30), DialogResult = DialogResult.Cancel };
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // UpdateState runs whenever either radio changes, and once directly so the key box
            // starts enabled or disabled to match the initial choice.
            _rbByok.CheckedChanged += (sender, args) => UpdateState();
            _rbLicense.CheckedChanged += (sender, args) => UpdateState();
            UpdateState();
        }

        /// <summary>
        /// Runs before the OK result closes the form; choosing License with a blank or whitespace
        /// key shows a warning and resets DialogResult to None, which keeps the dialog open for
        /// correction.
        /// </summary>
        private void BtnOk_Click(object sender, EventArgs e)
        {
            SelectedAuthMode = _rbLicense.Checked ? CommercialAuthModes.License : CommercialAuthModes.Free;
            // The key is trimmed and returned only in License mode; choosing Free returns an empty
            // key even if text was typed.
            LicenseKey = _rbLicense.Checked ? (_txtLicenseKey.Text ?? string.Empty).Trim() : string.Empty;
            if (CommercialAuthModes.IsLicense(SelectedAuthMode) && string.IsNullOrWhiteSpace(LicenseKey))
            {
                MessageBox.Show(L("Plugin license mode requires a license key.", "插件授权模式需要填写授权码。"), L("Plugin License", "插件授权"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
            }
        }

        private void UpdateState()
        {
            _txtLicenseKey.Enabled = _rbLicense.Checked;
        }

        private string L(string english, string chinese)
        {
            return _isChineseUi ? chinese : english;
        }
    }
}
