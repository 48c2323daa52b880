/*
 * Implements the settings page's auth setup prompt, token budget strategy picker, API health check
 * and module-based JSON export and import of global settings. Export reads the live controls into
 * an ApiLocalConfig, filling only the module groups the user ticks. It wraps that config in a
 * GlobalSettingsExchangePackage together with optional style guide and API profile snapshots, then
 * serializes it with JavaScriptSerializer. Import first tries to read that package, falls back to
 * a bare ApiLocalConfig, asks which modules to apply and, when profile collections are present,
 * whether to replace or merge, then pushes the result into the UI and saves only if asked. The
 * health check sends one tiny chat request built from the on-screen endpoint. It reports
 * connectivity, timeout and model results separately, and it keeps the scroll position steady
 * while labels and buttons change.
 */
using Sdl.Core.Settings;
using Sdl.Desktop.IntegrationApi.Extensions;
using Sdl.Desktop.IntegrationApi.Interfaces;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// 设置页面
    /// 职责：
    /// 1. 配置 API
    /// 2. 控制句段处理/匹配
    /// 3. 控制提示词
    /// 4. 控制 Token 计量
    /// 5. 提供本地JSON导入/导出、自动落盘与一键回退默认
    /// </summary>
    public partial class AIBatchSettingsUI : AbstractSettingsPage
    {
        /// <summary>
        /// Does nothing unless CommercialAuthResolver says the auth mode chosen in the UI needs
        /// setup. The dialog is seeded with whether an API key is typed and with the current
        /// license key. Cancelling leaves both the UI and the settings untouched. On OK the license
        /// key and mode go back into the UI first, and only then, if a settings object was passed,
        /// are the API fields copied from the UI into it and saved to local JSON.
        /// </summary>
        private void EnsureCommercialModeSetup(AIBatchSettings activeSettings)
        {
            string selectedMode = GetSelectedAuthModeFromUi();
            if (!CommercialAuthResolver.RequiresSetup(selectedMode))
            {
                return;
            }

            using (var form = new CommercialModeSetupForm(!string.IsNullOrWhiteSpace(txtApiKey?.Text), txtLicenseKey?.Text ?? ""))
            {
                if (form.ShowDialog(_control) != DialogResult.OK)
                {
                    return;
                }

                txtLicenseKey.Text = form.LicenseKey ?? "";
                SetAuthModeInUi(form.SelectedAuthMode);
                if (activeSettings != null)
                {
                    // The mode is read back from the UI after SetAuthModeInUi, so the stored value
                    // is the one the radio buttons actually ended up showing.
                    activeSettings.AuthMode = GetSelectedAuthModeFromUi();
                    // A license key is stored only when the license radio button is checked; in
                    // any other mode the stored key is cleared to an empty string.
                    activeSettings.LicenseKey = rbAuthLicense?.Checked == true ? (txtLicenseKey?.Text ?? "") : string.Empty;
                    activeSettings.ApiKey = txtApiKey?.Text ?? "";
                    activeSettings.BaseUrl = txtBaseUrl?.Text ?? "";
                    activeSettings.ModelName = txtModelName?.Text ?? "";
                    // 120 seconds is the fallback when the timeout control has not been created.
                    activeSettings.RequestTimeoutSeconds = numRequestTimeout == null ? 120 : (int)numRequestTimeout.Value;
                    SaveApiConfigToLocalJson(activeSettings);
                }
            }
        }

        /// <summary>
        /// Converts the double to decimal and then clamps it to [min, max]. Convert.ToDecimal
        /// throws for NaN, for infinity and for magnitudes beyond decimal's range; those cases fall
        /// back to min before the clamp runs. Example: 250.0 with min 0 and max 100 returns 100;
        /// double.NaN returns 0.
        /// </summary>
        private static decimal ClampDecimal(double value, decimal min, decimal max)
        {
            decimal result;
            try
            {
                result = Convert.ToDecimal(value);
            }
            catch
            {
                result = min;
            }

            if (result < min) return min;
            if (result > max) return max;
            return result;
        }

        /// <summary>
        /// Only an exact value of 10 is changed, and it becomes 30; any other value passes through,
        /// so 15 stays 15 and 0 stays 0.
        /// </summary>
        private static int NormalizeLegacyTimeout(int timeoutSeconds)
        {
            if (timeoutSeconds == 10)
            {
                return 30;
            }

            return timeoutSeconds;
        }

        /// <summary>
        /// The strategy is normalized first so the ordinal comparison against each item's Strategy
        /// matches the form the getter returns. Entries that are not TokenBudgetStrategyItem are
        /// skipped, and the first match is selected. When nothing matches, the first entry is
        /// selected, and an empty combo box is left as it is.
        /// </summary>
        private void SetTokenBudgetStrategyInUi(string strategy)
        {
            string normalized = TokenBudgetStrategies.Normalize(strategy);
            if (cmbTokenBudgetStrategy == null)
            {
                return;
            }

            for (int i = 0; i < cmbTokenBudgetStrategy.Items.Count; i++)
            {
                if (!(cmbTokenBudgetStrategy.Items[i] is TokenBudgetStrategyItem item))
                {
                    continue;
                }

                if (string.Equals(item.Strategy, normalized, StringComparison.Ordinal))
                {
                    cmbTokenBudgetStrategy.SelectedIndex = i;
                    return;
                }
            }

            if (cmbTokenBudgetStrategy.Items.Count > 0)
            {
                cmbTokenBudgetStrategy.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// When nothing is selected, or the selection is not a TokenBudgetStrategyItem, null is
        /// passed to Normalize, so the result is whatever Normalize yields for null.
        /// </summary>
        private string GetSelectedTokenBudgetStrategyFromUi()
        {
            var selected = cmbTokenBudgetStrategy?.SelectedItem as TokenBudgetStrategyItem;
            return TokenBudgetStrategies.Normalize(selected?.Strategy);
        }

        /// <summary>
        /// Writes two debug lines, one for the style guide and one for the API profile, describing
        /// the selection state the page opened with. Blank sources are shown as "Auto" and other
        /// blank values as "N/A", and every value is trimmed. Both lines share the same project
        /// name.
        /// </summary>
        private void LogStyleGuideUiStateOnOpen()
        {
            var source = string.IsNullOrWhiteSpace(_styleGuideSelectionSource) ? "Auto" : _styleGuideSelectionSource.Trim();
            var persistedClientId = string.IsNullOrWhiteSpace(_persistedStyleGuideClientId) ? "N/A" : _persistedStyleGuideClientId.Trim();
            var profile = _styleGuideRuntimeContext?.ProfileName;
            var profileText = string.IsNullOrWhiteSpace(profile) ? "N/A" : profile.Trim();
            var rule = string.IsNullOrWhiteSpace(_styleGuideRuntimeContext?.MatchedRule) ? "N/A" : _styleGuideRuntimeContext.MatchedRule.Trim();
            var projectName = string.IsNullOrWhiteSpace(_currentProjectName) ? "N/A" : _currentProjectName.Trim();
            LocalLogger.AppendDebugLog(Localize($"[UI SG] Settings page rehydrated: Source={source}, ClientId={persistedClientId}, Profile={profileText}, Rule={rule}, Project={projectName}", $"[UI SG] 打开设置页回显：Source={source}, ClientId={persistedClientId}, Profile={profileText}, Rule={rule}, Project={projectName}"));

            var apiSource = string.IsNullOrWhiteSpace(_apiProfileSelectionSource) ? "Auto" : _apiProfileSelectionSource.Trim();
            var apiPersistedProfileId = string.IsNullOrWhiteSpace(_persistedApiProfileId) ? "N/A" : _persistedApiProfileId.Trim();
            var apiProfile = string.IsNullOrWhiteSpace(_apiProfileRuntimeContext?.ProfileName) ? "N/A" : _apiProfileRuntimeContext.ProfileName.Trim();
            var apiRule = string.IsNullOrWhiteSpace(_apiProfileRuntimeContext?.MatchedRule) ? "N/A" : _apiProfileRuntimeContext.MatchedRule.Trim();
            LocalLogger.AppendDebugLog(Localize($"[UI API] Settings page rehydrated: Source={apiSource}, ProfileId={apiPersistedProfileId}, Profile={apiProfile}, Rule={apiRule}, Project={projectName}", $"[UI API] 打开设置页回显：Source={apiSource}, ProfileId={apiPersistedProfileId}, Profile={apiProfile}, Rule={apiRule}, Project={projectName}"));
        }

        private static string GetLocalDataDirectoryPath()
        {
            // The same folder is used as the starting directory of both the export and the import
            // file dialogs.
            return ProductBranding.GetAppDataDirectory();
        }

        /// <summary>
        /// An existing file is opened in Explorer with /select so that it is highlighted, and an
        /// existing directory is opened directly. For a path that does not exist yet, its parent
        /// folder is created and opened instead. A bare file name such as "x.json" has an empty
        /// directory part and produces the invalid-path notice. Any exception, such as bad
        /// characters or denied access, is shown as a warning instead of propagating.
        /// </summary>
        private void OpenPathInExplorer(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path))
                {
                    return;
                }

                string normalized = path.Trim();
                if (File.Exists(normalized))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{normalized}\"");
                    return;
                }

                if (Directory.Exists(normalized))
                {
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{normalized}\"");
                    return;
                }

                string parentDir = Path.GetDirectoryName(normalized);
                if (!string.IsNullOrWhiteSpace(parentDir))
                {
                    // Creating the parent folder lets Explorer open a real folder even before the
                    // file itself has been written.
                    Directory.CreateDirectory(parentDir);
                    System.Diagnostics.Process.Start("explorer.exe", $"\"{parentDir}\"");
                    return;
                }

                MessageBox.Show(Localize("Invalid path. Unable to open.", "路径无效，无法打开。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Localize("Open path failed: ", "打开路径失败：") + ex.Message, Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// This is an async void event handler, so every failure must be caught here. It marks the
        /// label as running, disables the button and sends one chat request. It then reports three
        /// independent pass/fail results, and the finally block always re-enables the button and
        /// restores the scroll position.
        /// </summary>
        private async void BtnApiHealthCheck_Click(object sender, EventArgs e)
        {
            var btn = sender as Button;
            var resultLabel = GetApiHealthResultLabel();
            // The offset is captured before any label text or button state changes, because those
            // changes can trigger a layout pass that moves the scroll host.
            int preservedScrollY = GetCurrentScrollY();

            if (resultLabel != null)
            {
                resultLabel.Text = Localize("Check result: running...", "检查结果：检查中...");
                resultLabel.ForeColor = Color.DimGray;
                RestoreScrollY(preservedScrollY);
            }

            if (btn != null)
            {
                btn.Enabled = false;
                // 首帧渲染后再次恢复，避免 AutoScroll/布局回调把视口滚回顶部。
                _control?.BeginInvoke(new Action(() => RestoreScrollY(preservedScrollY)));
            }

            try
            {
                var endpoint = ResolveEndpointFromCurrentUi(true, 180);
                // A null or unconfigured endpoint stops the check before any network call. The
                // endpoint's own error message is shown when there is one, otherwise a generic
                // "authorization is incomplete" text.
                if (endpoint == null || !endpoint.IsConfigured)
                {
                    if (resultLabel != null)
                    {
                        resultLabel.Text = Localize("Check result: ", "检查结果：") + (endpoint?.ErrorMessage ?? Localize("authorization is incomplete", "授权配置不完整"));
                        resultLabel.ForeColor = Color.IndianRed;
                        RestoreScrollY(preservedScrollY);
                    }
                    return;
                }

                // BaseUrl must parse as an absolute URI, so a relative value such as "api/v1" is
                // rejected before a client is built.
                if (!Uri.TryCreate(endpoint.BaseUrl, UriKind.Absolute, out _))
                {
                    if (resultLabel != null)
                    {
                        resultLabel.Text = Localize("Check result: invalid Base URL format.", "检查结果：Base URL 格式无效");
                        resultLabel.ForeColor = Color.IndianRed;
                        RestoreScrollY(preservedScrollY);
                    }
                    return;
                }

                var client = new LLMApiClient(endpoint.ApiKey, endpoint.BaseUrl, endpoint.ModelName, endpoint.TimeoutSeconds);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The prompt asks for an "OK" reply, but success is judged by IsSuccess; the reply
                // text is never inspected.
                var healthResponse = await client.SendChatCompletionAsync("You are a health check assistant.", "Reply with OK only.");
                sw.Stop();

                // Timeout passes whenever there is a response whose error text does not mention a
                // timeout. A successful call therefore passes, and so does a failure for another
                // reason, such as an authorization error.
                bool timeoutPassed = healthResponse != null && !IsTimeoutErrorText(healthResponse.ErrorMessage);
                bool modelPassed = healthResponse != null && healthResponse.IsSuccess;
                // Connectivity also passes when the error text begins with one of the HTTP API
                // error prefixes, meaning the server answered but refused. Example: an
                // invalid-authorization error gives connectivity PASS, timeout PASS and model
                // FAIL.
                bool connectivityPassed = modelPassed || (healthResponse != null &&
                                                          !string.IsNullOrWhiteSpace(healthResponse.ErrorMessage) &&
                                                          IsHttpApiErrorText(healthResponse.ErrorMessage));
                string summary = string.Format(Localize("Check result: connectivity={0} / timeout={1} / model={2}", "检查结果：连通性={0} / 超时={1} / 模型可用={2}"),
                    connectivityPassed ? Localize("PASS", "通过") : Localize("FAIL", "失败"),
                    timeoutPassed ? Localize("PASS", "通过") : Localize("FAIL", "失败"),
                    modelPassed ? Localize("PASS", "通过") : Localize("FAIL", "失败"));

                if (resultLabel != null)
                {
                    resultLabel.Text = summary;
                    // The label turns green only when the model check passes; the other two
                    // results do not affect the colour.
                    resultLabel.ForeColor = modelPassed ? Color.DarkGreen : Color.IndianRed;
                    RestoreScrollY(preservedScrollY);
                }

                // The log detail is "OK" on success, otherwise the error text or "Unknown"; a null
                // response is logged as "No response".
                string detail = healthResponse != null
                    ? (healthResponse.IsSuccess ? "OK" : (healthResponse.ErrorMessage ?? "Unknown"))
                    : Localize("No response", "无返回");
                LocalLogger.AppendDebugLog($"[API Health] Auth={endpoint.AuthMode}, BaseUrl={endpoint.BaseUrl}, Model={endpoint.ModelName}, Connectivity={(connectivityPassed ? "PASS" : "FAIL")}, Timeout={(timeoutPassed ? "PASS" : "FAIL")}, ModelCheck={(modelPassed ? "PASS" : "FAIL")}, ElapsedMs={sw.ElapsedMilliseconds}, Detail={detail}");
            }
            catch (Exception ex)
            {
                // Exceptions from resolving the endpoint, building the client or sending the
                // request end up here, are shown in the label and are logged. The button is still
                // re-enabled by the finally block.
                if (resultLabel != null)
                {
                    resultLabel.Text = string.Format(Localize("Check result: failed ({0})", "检查结果：失败（{0}）"), ex.Message);
                    resultLabel.ForeColor = Color.IndianRed;
                    RestoreScrollY(preservedScrollY);
                }
                LocalLogger.AppendDebugLog(Localize("[API Health] Check exception: " + ex.Message, "[API Health] 检查异常：" + ex.Message));
            }
            finally
            {
                if (btn != null)
                {
                    btn.Enabled = true;
                }
                RestoreScrollY(preservedScrollY);
                // The restore is also posted to run after pending layout, for the same reason as
                // the one queued when the button was disabled.
                _control?.BeginInvoke(new Action(() => RestoreScrollY(preservedScrollY)));
            }
        }

        /// <summary>
        /// WinForms reports AutoScrollPosition.Y as a negative number when the view is scrolled
        /// down, but it accepts positive values when the position is set. Example: scrolled 300 px
        /// down, Y is -300, this method returns 300, and RestoreScrollY(300) assigns Point(0, 300).
        /// </summary>
        private int GetCurrentScrollY()
        {
            if (_scrollHost != null)
            {
                return -_scrollHost.AutoScrollPosition.Y;
            }
            return 0;
        }

        private void RestoreScrollY(int y)
        {
            if (_scrollHost == null)
            {
                return;
            }

            // Negative offsets are clamped to the top of the view.
            int target = Math.Max(0, y);
            _scrollHost.AutoScrollPosition = new Point(0, target);
        }

        /// <summary>
        /// Only the direct children of grpApiConfig are searched, by exact name. A missing group or
        /// label returns null, and the health check then skips all label updates.
        /// </summary>
        private Label GetApiHealthResultLabel()
        {
            if (grpApiConfig == null)
            {
                return null;
            }

            return grpApiConfig.Controls.OfType<Label>()
                .FirstOrDefault(label => string.Equals(label.Name, "lblApiHealthResult", StringComparison.Ordinal));
        }

        /// <summary>
        /// A case-insensitive substring match on the English word "timeout" or its Chinese
        /// equivalent. Null or blank text returns false.
        /// </summary>
        private static bool IsTimeoutErrorText(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            return errorMessage.IndexOf("超时", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   errorMessage.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A prefix match on four Chinese error prefixes: API error, invalid authorization,
        /// insufficient quota and rate limit. Each one marks a response where the server was
        /// reached and replied. Blank text returns false.
        /// </summary>
        private static bool IsHttpApiErrorText(string errorMessage)
        {
            if (string.IsNullOrWhiteSpace(errorMessage))
            {
                return false;
            }

            return errorMessage.StartsWith("API 错误", StringComparison.OrdinalIgnoreCase) ||
                   errorMessage.StartsWith("授权无效", StringComparison.OrdinalIgnoreCase) ||
                   errorMessage.StartsWith("额度不足", StringComparison.OrdinalIgnoreCase) ||
                   errorMessage.StartsWith("频率限制", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Export starts with the module choice. At least one module must be ticked, or the user
        /// gets a notice and nothing is written. The file is written only after the save dialog
        /// returns OK, and write or serialization errors are shown as a warning.
        /// </summary>
        private void BtnExportGlobalSettings_Click(object sender, EventArgs e)
        {
            if (!ShowModuleSelectionDialog(
                Localize("Export Global Config - Module Selection", "导出全局配置 - 模块选择"),
                Localize("You can export plugin access mode and non-sensitive model API strategy. Model API key and plugin license key are excluded by default.", "可导出插件授权模式和非敏感模型 API 策略；默认不导出模型 API Key 与插件授权码。"),
                GlobalSettingsModuleOptions.CreateDefaultForExport(),
                out var selectedModules))
            {
                return;
            }

            if (!HasAnyModuleSelected(selectedModules))
            {
                MessageBox.Show(Localize("Select at least one module.", "请至少勾选一个模块。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var exportPackage = new GlobalSettingsExchangePackage
            {
                SchemaVersion = "1.1",
                ExportedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Modules = selectedModules,
                Config = BuildApiLocalConfigFromCurrentUi(selectedModules),
                StyleGuideConfig = selectedModules.StyleGuideSelection
                    ? StyleGuideManager.Clone(_styleGuideConfig)
                    : null,
                ApiProfileConfig = selectedModules.ApiConnection
                    ? ApiProfileManager.Clone(_apiProfileConfig)
                    : null
            };

            using (var sfd = new SaveFileDialog())
            {
                sfd.Filter = "JSON 文件|*.json";
                // The timestamp in the name follows the pattern yyyyMMdd_HHmmss, so exports made
                // in different seconds get different names.
                sfd.FileName = $"ai_helper_settings_{DateTime.Now:yyyyMMdd_HHmmss}.json";
                sfd.InitialDirectory = GetLocalDataDirectoryPath();

                if (sfd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    var serializer = new JavaScriptSerializer();
                    string json = serializer.Serialize(exportPackage);
                    // The file is written as UTF-8, matching the encoding the import handler reads
                    // with.
                    File.WriteAllText(sfd.FileName, json, System.Text.Encoding.UTF8);
                    MessageBox.Show(Localize("Global config exported.", "全局配置已导出。"), Localize("Done", "完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LocalLogger.AppendDebugLog(Localize("[UI Settings] Global config exported successfully: " + sfd.FileName, "[UI Settings] 导出全局配置成功：" + sfd.FileName));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Localize("Export failed: ", "导出失败：") + ex.Message, Localize("Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Import reads the file first and asks for modules afterwards, so the module dialog can be
        /// pre-ticked from the file's own module list. Any read or parse error that escapes the
        /// inner fallback ends in the "Import failed" warning.
        /// </summary>
        private void BtnImportGlobalSettings_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog())
            {
                ofd.Filter = Localize("JSON files|*.json", "JSON 文件|*.json");
                ofd.InitialDirectory = GetLocalDataDirectoryPath();

                if (ofd.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                try
                {
                    string json = File.ReadAllText(ofd.FileName, System.Text.Encoding.UTF8);
                    var serializer = new JavaScriptSerializer();

                    GlobalSettingsExchangePackage package = null;
                    ApiLocalConfig imported = null;
                    // Any exception from the package parse is swallowed so that a file holding a
                    // bare ApiLocalConfig can still be tried below.
                    try
                    {
                        package = serializer.Deserialize<GlobalSettingsExchangePackage>(json);
                        imported = package?.Config;
                    }
                    catch
                    {
                        // 兼容旧格式
                    }

                    if (imported == null)
                    {
                        // This second parse has no inner catch, so malformed JSON is reported by
                        // the outer handler.
                        imported = serializer.Deserialize<ApiLocalConfig>(json);
                    }
                    if (imported == null)
                    {
                        MessageBox.Show(Localize("Invalid import file format.", "导入文件格式不正确。"), Localize("Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // When the file has no module list, the import defaults from
                    // GlobalSettingsModuleOptions are used.
                    var initialImportOptions = package?.Modules ?? GlobalSettingsModuleOptions.CreateDefaultForImport();
                    if (!ShowModuleSelectionDialog(
                        Localize("Import Global Config - Module Selection", "导入全局配置 - 模块选择"),
                        Localize("Only selected modules will be applied; unselected modules keep current UI values.", "仅会应用你勾选的模块；未勾选模块保持当前界面值不变。"),
                        initialImportOptions,
                        out var importModules))
                    {
                        return;
                    }

                    if (!HasAnyModuleSelected(importModules))
                    {
                        MessageBox.Show(Localize("Select at least one module.", "请至少勾选一个模块。"), Localize("Notice", "提示"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // FullReplace stays in effect unless the strategy dialog is shown. That dialog
                    // appears only when a selected module actually carries a style guide or API
                    // profile collection in the package.
                    ImportApplyMode importMode = ImportApplyMode.FullReplace;
                    bool needImportModeSelection =
                        (importModules.StyleGuideSelection && package?.StyleGuideConfig != null) ||
                        (importModules.ApiConnection && package?.ApiProfileConfig != null);
                    if (needImportModeSelection && !ShowImportModeDialog(out importMode))
                    {
                        return;
                    }

                    ApplyImportedConfigToUi(imported, importModules, package?.StyleGuideConfig, package?.ApiProfileConfig, importMode);
                    // Saving happens only when the checkbox exists and is checked. Otherwise the
                    // UI holds the imported values, but nothing is persisted until the page itself
                    // is confirmed.
                    bool persistImmediately = chkPersistAfterImport != null && chkPersistAfterImport.Checked;
                    if (persistImmediately)
                    {
                        Save();
                    }

                    MessageBox.Show(
                        persistImmediately ? Localize("Config imported and persisted immediately.", "配置已导入并立即落盘。")
                                           : Localize("Config imported to current UI. Click OK/Save to persist.", "配置已导入到当前界面。点击“确定/保存”后会持久化。"),
                        Localize("Done", "完成"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    LocalLogger.AppendDebugLog(Localize("[UI Settings] Global config imported successfully: " + ofd.FileName, "[UI Settings] 导入全局配置成功：" + ofd.FileName));
                }
                catch (Exception ex)
                {
                    MessageBox.Show(Localize("Import failed: ", "导入失败：") + ex.Message, Localize("Error", "错误"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Builds a fixed-size modal dialog with six checkboxes seeded from initial, falling back
        /// to the export defaults when initial is null. OK returns a new options object built from
        /// the checkbox states. Cancel returns false and leaves selected null. All boxes can still
        /// be unticked, which is why callers check HasAnyModuleSelected afterwards.
        /// </summary>
        private bool ShowModuleSelectionDialog(
            string title,
            string hint,
            GlobalSettingsModuleOptions initial,
            out GlobalSettingsModuleOptions selected)
        {
            selected = null;
            var opts = initial ?? GlobalSettingsModuleOptions.CreateDefaultForExport();

            using (var form = new Form())
            {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterParent;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ClientSize = new Size(460, 290);

                var cbProcessMatch = new CheckBox
                {
                    Text = Localize("Segment scope and match threshold", "句段处理与匹配阈值"),
                    Location = new Point(20, 20),
                    Size = new Size(280, 20),
                    Checked = opts.ProcessMatch
                };
                form.Controls.Add(cbProcessMatch);

                var cbPromptRef = new CheckBox
                {
                    Text = Localize("Prompt and references (structure/context/terminology/TM)", "Prompt 与参考信息（结构/上下文/术语/TM 开关）"),
                    Location = new Point(20, 48),
                    Size = new Size(380, 20),
                    Checked = opts.PromptAndReference
                };
                form.Controls.Add(cbPromptRef);

                var cbCost = new CheckBox
                {
                    Text = Localize("Cost and budget (token tracking/pricing/budget)", "成本与预算（Token追踪/单价/预算）"),
                    Location = new Point(20, 76),
                    Size = new Size(340, 20),
                    Checked = opts.CostAndBudget
                };
                form.Controls.Add(cbCost);

                var cbApi = new CheckBox
                {
                    Text = Localize("Plugin access and model API strategy (without secret keys)", "插件授权与模型 API 策略（不含密钥）"),
                    Location = new Point(20, 104),
                    Size = new Size(360, 20),
                    Checked = opts.ApiConnection
                };
                form.Controls.Add(cbApi);

                var cbOrigin = new CheckBox
                {
                    Text = Localize("Origin handling / custom origin", "Origin 处理 / 自定义来源"),
                    Location = new Point(20, 132),
                    Size = new Size(300, 20),
                    Checked = opts.OriginOverride
                };
                form.Controls.Add(cbOrigin);

                var cbStyleGuide = new CheckBox
                {
                    Text = Localize("Style Guide (selection + profiles/bindings)", "Style Guide（选择 + Profiles/Bindings）"),
                    Location = new Point(20, 160),
                    Size = new Size(360, 20),
                    Checked = opts.StyleGuideSelection
                };
                form.Controls.Add(cbStyleGuide);

                var lbl = new Label
                {
                    Text = hint,
                    Location = new Point(20, 190),
                    Size = new Size(420, 32),
                    ForeColor = Color.DimGray
                };
                form.Controls.Add(lbl);

                var btnOk = new Button
                {
                    Text = Localize("OK", "确定"),
                    DialogResult = DialogResult.OK,
                    Location = new Point(274, 236),
                    Size = new Size(80, 28)
                };
                form.Controls.Add(btnOk);

                var btnCancel = new Button
                {
                    Text = Localize("Cancel", "取消"),
                    DialogResult = DialogResult.Cancel,
                    Location = new Point(362, 236),
                    Size = new Size(80, 28)
                };
                form.Controls.Add(btnCancel);

                // Enter maps to OK and Esc to Cancel. Closing the dialog through the title bar
                // also yields Cancel, so it returns false.
                form.AcceptButton = btnOk;
                form.CancelButton = btnCancel;

                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                selected = new GlobalSettingsModuleOptions
                {
                    ProcessMatch = cbProcessMatch.Checked,
                    PromptAndReference = cbPromptRef.Checked,
                    CostAndBudget = cbCost.Checked,
                    ApiConnection = cbApi.Checked,
                    OriginOverride = cbOrigin.Checked,
                    StyleGuideSelection = cbStyleGuide.Checked
                };
                return true;
            }
        }

        /// <summary>
        /// Yes maps to full replace and No to incremental merge. Cancel, or closing the box, aborts
        /// the import, and the out value is then left at FullReplace.
        /// </summary>
        private bool ShowImportModeDialog(out ImportApplyMode mode)
        {
            mode = ImportApplyMode.FullReplace;
            var modeDialog = MessageBox.Show(
                Localize("Choose import strategy:\nYes = Full replace\nNo = Incremental merge (upsert by id)\nCancel = Abort import", "请选择导入策略：\n是 = 全量覆盖\n否 = 增量合并（按ID更新/新增）\n取消 = 放弃导入"),
                Localize("Import Strategy", "导入策略"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question);

            if (modeDialog == DialogResult.Cancel)
            {
                return false;
            }

            mode = modeDialog == DialogResult.No ? ImportApplyMode.IncrementalMerge : ImportApplyMode.FullReplace;
            return true;
        }

        /// <summary>
        /// Returns false for null options; otherwise returns true when any of the six module flags
        /// is set.
        /// </summary>
        private static bool HasAnyModuleSelected(GlobalSettingsModuleOptions options)
        {
            if (options == null)
            {
                return false;
            }

            return options.ProcessMatch ||
                   options.PromptAndReference ||
                   options.CostAndBudget ||
                   options.ApiConnection ||
                   options.OriginOverride ||
                   options.StyleGuideSelection;
        }

        /// <summary>
        /// Starts from a fresh ApiLocalConfig and fills only the groups whose module flag is set;
        /// null modules return an all-default config. The export handler calls it directly, and the
        /// import side applies the same module grouping.
        /// </summary>
        private ApiLocalConfig BuildApiLocalConfigFromCurrentUi(GlobalSettingsModuleOptions modules)
        {
            var cfg = new ApiLocalConfig();
            if (modules == null)
            {
                return cfg;
            }

            if (modules.ProcessMatch)
            {
                cfg.ProcessLocked = chkProcessLocked.Checked;
                cfg.ProcessStatusUnspecified = chkProcessStatusUnspecified.Checked;
                cfg.ProcessStatusDraft = chkProcessStatusDraft.Checked;
                cfg.ProcessStatusTranslated = chkProcessStatusTranslated.Checked;
                cfg.ProcessStatusRejectedTranslation = chkProcessStatusRejectedTranslation.Checked;
                cfg.ProcessStatusApprovedTranslation = chkProcessStatusApprovedTranslation.Checked;
                cfg.ProcessStatusRejectedSignOff = chkProcessStatusRejectedSignOff.Checked;
                cfg.ProcessStatusApprovedSignOff = chkProcessStatusApprovedSignOff.Checked;
                // ProcessDraft is true only when Unspecified is ticked and all six other status
                // boxes are clear. Example: Unspecified and Draft both ticked give false.
                cfg.ProcessDraft = chkProcessStatusUnspecified.Checked &&
                                   !chkProcessStatusDraft.Checked &&
                                   !chkProcessStatusTranslated.Checked &&
                                   !chkProcessStatusRejectedTranslation.Checked &&
                                   !chkProcessStatusApprovedTranslation.Checked &&
                                   !chkProcessStatusRejectedSignOff.Checked &&
                                   !chkProcessStatusApprovedSignOff.Checked;
                cfg.FilterHundredPercent = chkFilterHundredPercent.Checked;
                cfg.FilterContextMatch = chkFilterContextMatch.Checked;
                cfg.KeepConfirmationLevel = chkKeepConfirmationLevel.Checked;
                // In quality assurance mode the fuzzy range controls are not read, so those fields
                // keep their defaults in the result.
                if (!IsQualityAssuranceMode)
                {
                    cfg.FuzzyLowerBound = (int)numFuzzyLowerBound.Value;
                    cfg.EnableCustomFuzzyRange = chkEnableCustomFuzzyRange.Checked;
                    cfg.FuzzyRangeMin = (int)numFuzzyRangeMin.Value;
                    cfg.FuzzyRangeMax = (int)numFuzzyRangeMax.Value;
                }
            }

            if (modules.PromptAndReference)
            {
                // Prompt texts are skipped in quality assurance mode, while the four reference
                // toggles are always copied.
                if (!IsQualityAssuranceMode)
                {
                    cfg.PromptTier1 = txtPromptTier1.Text;
                    cfg.PromptTier2 = txtPromptTier2.Text;
                    cfg.PromptTier3 = txtPromptTier3.Text;
                    cfg.PromptRoleTier3 = txtPromptRoleTier3.Text;
                }
                cfg.UseDocStructure = chkUseDocStructure.Checked;
                cfg.UseContext = chkUseContext.Checked;
                cfg.UseTermbase = chkUseTermbase.Checked;
                cfg.UseTranslationMemory = chkUseTranslationMemory.Checked;
            }

            if (modules.CostAndBudget)
            {
                cfg.EnableTokenTracking = chkEnableTokenTracking.Checked;
                cfg.TokenBudgetLimit = (int)numTokenBudgetLimit.Value;
                cfg.TokenBudgetStrategy = GetSelectedTokenBudgetStrategyFromUi();
                cfg.InputTokenPrice = (double)numInputTokenPrice.Value;
                cfg.OutputTokenPrice = (double)numOutputTokenPrice.Value;
                cfg.InputCacheHitTokenPrice = (double)numInputCacheHitTokenPrice.Value;
            }

            if (modules.ApiConnection)
            {
                // The override flags are refreshed from the current UI first, so the four Override
                // values copied below match what is on screen.
                RefreshApiProfileOverrideStateFromCurrentUi();
                cfg.AuthMode = GetSelectedAuthModeFromUi();
                // 安全脱敏：导出配置不包含任何敏感 Key，确保可安全分发
                cfg.ApiKey = null;
                cfg.LicenseKey = null;
                cfg.BaseUrl = txtBaseUrl.Text;
                cfg.ModelName = txtModelName.Text;
                cfg.OverrideApiKey = _apiProfileOverrideApiKey;
                cfg.OverrideBaseUrl = _apiProfileOverrideBaseUrl;
                cfg.OverrideModelName = _apiProfileOverrideModelName;
                cfg.OverrideRequestTimeoutSeconds = _apiProfileOverrideRequestTimeout;
                cfg.RequestTimeoutSeconds = (int)numRequestTimeout.Value;
                // A null profile id becomes an empty string and a null source becomes "Auto",
                // matching the placeholders used by LogStyleGuideUiStateOnOpen.
                cfg.SelectedApiProfileId = _persistedApiProfileId ?? "";
                cfg.ApiProfileSelectionSource = _apiProfileSelectionSource ?? "Auto";
                cfg.ApiProfileLastProjectName = _currentProjectName ?? "";
            }

            if (modules.OriginOverride)
            {
                cfg.OverwriteOrigin = chkOverwriteOrigin.Checked;
                cfg.CustomOriginName = txtCustomOriginName.Text;
            }

            if (modules.StyleGuideSelection)
            {
                // Only the current selection is stored here; the profile and binding collection
                // travels separately in the package's StyleGuideConfig.
                cfg.SelectedStyleGuideClientId = _persistedStyleGuideClientId ?? "";
                cfg.SelectedStyleGuideVersion = _persistedStyleGuideVersion ?? "";
                cfg.StyleGuideSelectionSource = _styleGuideSelectionSource ?? "Auto";
                cfg.StyleGuideLastProjectName = _currentProjectName ?? "";
            }

            return cfg;
        }
    }
}
