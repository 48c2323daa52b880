/*
 * Tests for the add-in's shared core that run against the real settings, licence and policy
 * classes. Settings are saved to and reloaded from the shared app-data folder, and those files
 * stay there for later tests in the same run. Model-client tests talk over loopback HTTP, either
 * to the ModelServer process or to a one-shot HttpListener that answers with a fixed status.
 * Free_caps_apply uses up the day's editor calls, so it deletes the usage-meter files at its end.
 * The theories pin down the decision tables that the other tests depend on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxdeVel.Copilot.TradosStudio;
using Sdl.StandIn;
using Xunit;

namespace IxdeVel.Tests
{
    /// <summary>
    /// Shared core: settings, model client, licence client, usage meter, policy.
    /// Run with HOME set to a temporary folder (README). The model-server tests start the
    /// ModelServer stand-in (ModelServer.exe beside the test assembly) on a free loopback port.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// The folder where config.json, api_config.json and usage_meter.json are read and written;
        /// tests write there directly, so files left by one test are seen by the next.
        /// </summary>
        private static string SharedDir => ProductBranding.GetAppDataDirectory();

        // ---- jobs ----

        [Fact]
        public void Settings_save_writes_config_and_api_config_with_protected_keys()
        {
            // The timeout of 30 is saved here so that the value read back shows the clamp.
            var config = new AppConfig
            {
                AuthMode = "Free",
                ApiKey = "sk-core-test-key",
                BaseUrl = "http://127.0.0.1:9/v1",
                ModelName = "stand-in",
                RequestTimeoutSeconds = 30
            };
            SettingsManager.SaveConfig(config);

            // The key must not appear as plain text in either file, and both files must carry the
            // dpapi:v1: marker, so both files store a protected copy of the key.
            string configJson = File.ReadAllText(Path.Combine(SharedDir, "config.json"));
            string apiJson = File.ReadAllText(Path.Combine(SharedDir, "api_config.json"));
            Assert.DoesNotContain("sk-core-test-key", configJson);
            Assert.DoesNotContain("sk-core-test-key", apiJson);
            Assert.Contains("dpapi:v1:", configJson);
            Assert.Contains("dpapi:v1:", apiJson);

            // A reload must turn the protected text back into the original key and keep the other
            // values.
            AppConfig loaded = SettingsManager.LoadConfig();
            Assert.Equal("sk-core-test-key", loaded.ApiKey);
            Assert.Equal("http://127.0.0.1:9/v1", loaded.BaseUrl);
            Assert.Equal("Free", loaded.AuthMode);
            Assert.Equal(120, loaded.RequestTimeoutSeconds); // saved timeouts are clamped to >= 120
        }

        [Fact]
        public void Settings_prompt_upgrade_keeps_the_api_config_values()
        {
            // The folder may not exist yet under a fresh HOME; the old 0.9 config and
            // api_config.json disagree on BaseUrl and ModelName, so the result shows which file
            // wins.
            Directory.CreateDirectory(SharedDir);
            File.WriteAllText(Path.Combine(SharedDir, "config.json"), "{\"ConfigVersion\":\"0.9\",\"AuthMode\":\"Free\",\"BaseUrl\":\"http://127.0.0.1:8/v1\",\"ModelName\":\"old-model\"}");
            File.WriteAllText(Path.Combine(SharedDir, "api_config.json"), "{\"BaseUrl\":\"http://127.0.0.1:9/v1\",\"ModelName\":\"stand-in\"}");

            AppConfig loaded = SettingsManager.LoadConfig();

            Assert.Equal(new AppConfig().ConfigVersion, loaded.ConfigVersion); // the upgrade ran and was saved
            Assert.Equal("stand-in", loaded.ModelName);
            // A second load checks that the upgraded value was written to disk and not only
            // returned.
            Assert.Equal("stand-in", SettingsManager.LoadConfig().ModelName);
        }

        [Fact]
        public void Model_client_gets_content_and_tokens_from_the_model_server()
        {
            using (var server = ModelServerProcess.Start())
            {
                // The server is started in a using block so it is stopped even when an assertion
                // fails.
                var client = new LLMApiClient("sk-test", server.BaseUrl, "stand-in", 30);

                LLMResponse probe = client.SendConnectivityProbeAsync(CancellationToken.None).GetAwaiter().GetResult();
                Assert.True(probe.IsSuccess, probe.ErrorMessage);
                Assert.Equal("OK", probe.Content);

                // The sent translation has a doubled space and the expected reply does not, so the
                // assertion checks the server's answer rather than text copied back from the
                // prompt.
                LLMResponse reply = client.SendChatCompletionAsync("system", "[Source text to process]:\nHello\n\n[Current translation to process]:\nHallo  Welt").GetAwaiter().GetResult();
                Assert.True(reply.IsSuccess, reply.ErrorMessage);
                Assert.Equal("Hallo Welt", reply.Content);
                Assert.True(reply.PromptTokens > 0);
                Assert.True(reply.CompletionTokens > 0);
            }
        }

        [Fact]
        public void Model_client_reports_a_clear_error_for_a_wrong_url()
        {
            // Nothing is started on this free port, so the request fails at connection, and the
            // message must name the full chat/completions URL built from the base URL.
            int port = TestSupport.FreePort();
            var client = new LLMApiClient("sk-test", "http://127.0.0.1:" + port + "/v1", "stand-in", 10);
            LLMResponse response = client.SendChatCompletionAsync("s", "u").GetAwaiter().GetResult();
            Assert.False(response.IsSuccess);
            Assert.StartsWith("网络错误 / Network error", response.ErrorMessage);
            Assert.Contains("127.0.0.1:" + port + "/v1/chat/completions", response.ErrorMessage);

            // A base URL that cannot be parsed gives its own prefix instead of the network-error
            // text.
            LLMResponse invalid = new LLMApiClient("k", "not a url", "m", 10).SendChatCompletionAsync("s", "u").GetAwaiter().GetResult();
            Assert.False(invalid.IsSuccess);
            Assert.StartsWith("API 地址无效 / Invalid API URL", invalid.ErrorMessage);
        }

        [Fact]
        public void Licence_activation_is_refused_and_free_access_applies()
        {
            // Activation with any key is refused with AuthFailed and falls back to the Free tier
            // with no product entitlements.
            LicenseLeaseDecision activated = LicenseLeaseManager.ActivateAsync("ANY-LICENSE-KEY").GetAwaiter().GetResult();
            Assert.False(activated.IsUsableForLicenseApi);
            Assert.Equal(LicenseLeaseRuntimeStatus.AuthFailed, activated.Status);
            Assert.Equal(ProductAccessTiers.Free, activated.ProductTier);
            Assert.Empty(activated.ProductEntitlements);

            // An empty key gives MissingLicenseKey instead of AuthFailed.
            Assert.Equal(LicenseLeaseRuntimeStatus.MissingLicenseKey, LicenseLeaseManager.GetSnapshot("").Status);
            Assert.False(LicenseLeaseManager.SynchronizeAsync("ANY-LICENSE-KEY", CancellationToken.None).GetAwaiter().GetResult().IsUsableForLicenseApi);
            Assert.True(FeaturePolicyResolver.GetCurrentPolicy("ANY-LICENSE-KEY").IsFree);
        }

        [Fact]
        public void Settings_form_asks_the_access_mode_first_then_opens_help_and_control_center()
        {
            // No AuthMode is saved, so the settings action opens the Plugin Access dialog before
            // the Settings form.
            SettingsManager.SaveConfig(new AppConfig { ApiKey = "sk-core-test-key", BaseUrl = "http://127.0.0.1:9/v1", ModelName = "stand-in" });
            string status = null;
            bool help = false;
            // Builds a handler that clicks the first button with the given text anywhere in the
            // form; First throws when there is none, which fails the test.
            Action<Form> press(string text) => f => TestSupport.Descendants(f).OfType<Button>().First(b => b.Text == text).PerformClick();
            // Keyed by window title; the Settings entry presses Quick Help, then Control Center,
            // then closes the form.
            var answers = new Dictionary<string, Action<Form>[]>
            {
                ["Plugin Access"] = new Action<Form>[] { f => { TestSupport.Descendants(f).OfType<RadioButton>().First(r => r.Text == "Use Free / Trial access").Checked = true; press("OK")(f); } },
                ["IxdeVel Copilot for Trados Studio - Settings"] = new[] { press("Quick Help"), press("Control Center"), f => f.Close() },
                ["IxdeVel Copilot for Trados Studio - Quick Help"] = new Action<Form>[] { f => { help = true; f.Close(); } },
                ["IxdeVel Copilot for Trados Studio - Control Center"] = new Action<Form>[] { f => { status = TestSupport.Descendants(f).OfType<TextBox>().Single().Text; f.Close(); } }
            };
            var boxes = TestSupport.AnswerDialogs(answers, null, () => AddInLoader.FromAssembly(typeof(ProductBranding).Assembly).FindAction("IxdeVelAiPolishSettings").Run());

            Assert.Empty(boxes);
            Assert.Equal("Free", SettingsManager.LoadConfig().AuthMode); // the first-run choice is saved at once
            Assert.True(help);
            Assert.Contains("Access mode: Free", status);
            // Split on '\n' leaves any trailing '\r' on a line, which StartsWith still accepts;
            // First throws if the Control Center text has no License line.
            Assert.Contains("Free", status.Split('\n').First(l => l.StartsWith("License: ")));
        }

        [Fact]
        public void Free_caps_apply()
        {
            FeaturePolicy policy = FeaturePolicyResolver.GetCurrentPolicy("ANY-LICENSE-KEY");
            string message;
            int guard = 0;
            // Consumes editor calls until one is refused; the guard ends the loop after 20 passes
            // if no cap applies. With a cap of 10, calls 1 to 10 succeed and the 11th returns
            // false and sets the message.
            while (policy.TryConsumeEditorCall("polish", out message) && guard++ < 20) { }
            Assert.Equal(10, UsageMeter.GetTodayEditorCalls());
            Assert.False(string.IsNullOrEmpty(message));

            // At 10 accepted segments the Free policy takes no more, and a request for 50
            // candidates is cut to 10.
            Assert.False(policy.CanAcceptAiQaSegment(10));
            Assert.Equal(10, policy.CapAiQaLlmCandidates(50));

            var qa = new LLMQASettings { BatchSize = 20, MaxParallelLlmRequests = 8, AutoApplyTrackedChanges = true, EnableAiReviewOfRuleIssues = true };
            // Batch size 20 becomes 3 and parallel requests 8 become 1, the same Free caps as in
            // the tiers theory; both AI options are switched off.
            policy.ApplyToQaSettings(qa);
            Assert.Equal(3, qa.BatchSize);
            Assert.Equal(1, qa.MaxParallelLlmRequests);
            Assert.False(qa.AutoApplyTrackedChanges);
            Assert.False(qa.EnableAiReviewOfRuleIssues);
            // The day's editor calls are used up now: clear the meter so later in-process editor tests are not refused.
            foreach (string meter in new[] { Path.Combine(SharedDir, "usage_meter.json"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IxdeVel Copilot for Trados Studio", "usage_meter.mirror.json") }) File.Delete(meter);
        }

        // ---- rules the jobs rest on ----

        [Theory]
        [InlineData("", "", "", "")]
        [InlineData("", "sk", "", "Free")]
        [InlineData("", "", "LIC", "License")]
        [InlineData("", "sk", "LIC", "License")]
        [InlineData("BYOK", "", "LIC", "Free")]
        [InlineData("Free", "", "LIC", "Free")]
        public void Auth_mode_resolution(string mode, string apiKey, string licenseKey, string expected)
        {
            // An empty mode with only an API key resolves to Free, and any licence key resolves to
            // License. An explicit BYOK or Free with a licence key still resolves to Free, and
            // all-empty input resolves to "".
            Assert.Equal(expected, CommercialAuthResolver.ResolveEffectiveAuthMode(mode, apiKey, licenseKey));
            // Setup is required exactly when the resolved mode is the empty string.
            Assert.Equal(expected.Length == 0, CommercialAuthResolver.RequiresSetup(CommercialAuthResolver.ResolveEffectiveAuthMode(mode, apiKey, licenseKey)));
        }

        [Theory]
        [InlineData("Free", 3, 1)]
        [InlineData("Trial", 8, 3)]
        [InlineData("Pro", 20, 4)]
        [InlineData("Team", 40, 8)]
        public void Feature_policy_tiers_and_caps(string tier, int batchCap, int parallelCap)
        {
            // Pro and Team both come from Licensed; only Free and Trial have their own factories.
            FeaturePolicy policy = tier == "Free" ? FeaturePolicy.Free()
                : tier == "Trial" ? FeaturePolicy.Trial()
                : FeaturePolicy.Licensed(tier);
            // A request for 100 is cut to the tier's caps: Free 3 and 1, Trial 8 and 3, Pro 20 and
            // 4, Team 40 and 8.
            Assert.Equal(batchCap, policy.CapBatchSize(100));
            Assert.Equal(parallelCap, policy.CapParallelRequests(100));
            // Only a licensed plan is gated per product; Pro lacks tm-cleaner, Team has it.
            Assert.Equal(tier != "Pro", policy.AllowsProduct(ProductEntitlementIds.TmCleaner));
        }

        [Theory]
        [InlineData(0, 30, 120)]
        [InlineData(5, 30, 30)]
        [InlineData(900, 30, 600)]
        [InlineData(5, 1, 10)]
        [InlineData(45, 10, 45)]
        public void Timeout_normalisation(int value, int minimum, int expected)
        {
            // 0 becomes 120; 5 with a minimum of 30 is raised to 30; 900 is lowered to 600; 5 with
            // a minimum of 1 still becomes 10; 45 is kept.
            Assert.Equal(expected, CommercialAuthResolver.NormalizeTimeout(value, minimum));
        }

        [Theory]
        [InlineData("http://127.0.0.1:5000/v1", "http://127.0.0.1:5000/v1/chat/completions")]
        [InlineData(" http://127.0.0.1:5000/v1/ ", "http://127.0.0.1:5000/v1/chat/completions")]
        [InlineData("http://127.0.0.1:5000/v1/chat/completions", "http://127.0.0.1:5000/v1/chat/completions")]
        public void Chat_completions_url_building(string baseUrl, string expected)
        {
            // Surrounding spaces and a trailing slash are removed before /chat/completions is
            // added, and a URL that already ends with it is left as it is.
            Assert.Equal(expected, CommercialAuthResolver.BuildChatCompletionsUrl(baseUrl));
        }

        [Theory]
        [InlineData(401, "授权无效", false)]
        [InlineData(402, "额度不足", false)]
        [InlineData(429, "频率限制", true)]
        [InlineData(503, "API 错误", true)]
        [InlineData(400, "API 错误", false)]
        public void Http_errors_map_to_the_texts_callers_match(int status, string prefix, bool transient)
        {
            using (var listener = new FixedStatusServer(status))
            {
                LLMResponse response = new LLMApiClient("k", listener.BaseUrl, "m", 10).SendChatCompletionAsync("s", "u").GetAwaiter().GetResult();
                Assert.False(response.IsSuccess);
                Assert.StartsWith(prefix, response.ErrorMessage);
                // Each message must carry the HTTP status in parentheses as well as the prefix for
                // that status.
                Assert.Contains("(" + status + ")", response.ErrorMessage);
                // The batch processor retries on these texts.
                var shouldRetry = typeof(AIBatchBilingualProcessor).GetMethod("ShouldRetryTransientError", BindingFlags.NonPublic | BindingFlags.Static);
                // Only 429 and 503 count as transient; 400, 401 and 402 are not retried.
                Assert.Equal(transient, (bool)shouldRetry.Invoke(null, new object[] { response.ErrorMessage }));
            }
        }

        // ---- fixtures ----

        private sealed class FixedStatusServer : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            public string BaseUrl { get; }

            /// <summary>
            /// Answers only one request: the background task calls GetContext once and then ends,
            /// so a second request gets no reply.
            /// </summary>
            public FixedStatusServer(int status)
            {
                int port = TestSupport.FreePort();
                // The client uses the base URL with /v1, while the listener is registered at the
                // root, so the /v1/chat/completions request falls under the prefix.
                BaseUrl = "http://127.0.0.1:" + port + "/v1";
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                Task.Run(() =>
                {
                    HttpListenerContext context = _listener.GetContext();
                    // The body has the error-object shape with a message naming the status, but
                    // the tests only check the prefix and the status in parentheses.
                    byte[] body = Encoding.UTF8.GetBytes("{\"error\":{\"message\":\"status " + status + "\"}}");
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
            }

            public void Dispose()
            {
                // Closing also ends a GetContext that is still waiting when no request came; any
                // exception from Close is swallowed so Dispose does not throw.
                try { _listener.Close(); } catch { }
            }
        }
    }
}
