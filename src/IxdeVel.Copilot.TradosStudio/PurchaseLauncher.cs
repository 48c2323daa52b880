/*
 * Opens the purchase and download web pages in the default browser through the shell, choosing the
 * language query from the current UI language, and shows any failure in a warning box.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace IxdeVel.Copilot.TradosStudio
{
    public static class PurchaseLauncher
    {
        private const string PublicPurchaseBaseUrl = ProductBranding.PublicWebsiteUrl + "/buy";
        /// <summary>
        /// Recomputed on every read, so it follows language changes: "zh-CN" when the UI is
        /// Chinese, otherwise "en".
        /// </summary>
        public static string PurchasePageUrl => PublicPurchaseBaseUrl + "?lang=" + (UiLanguageService.IsChinese ? "zh-CN" : "en");
        public static string DownloadPageUrl => ProductBranding.PublicWebsiteUrl + "/download?lang=" + (UiLanguageService.IsChinese ? "zh-CN" : "en");

        public static void OpenPurchasePage(IWin32Window owner)
        {
            try
            {
                // UseShellExecute must be true so the URL goes to its registered handler instead
                // of being started as an executable.
                Process.Start(new ProcessStartInfo
                {
                    FileName = PurchasePageUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the error is not rethrown.
                MessageBox.Show(owner, "Unable to open purchase page: " + ex.Message, "Plugin License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public static void OpenPluginDownloadPage(IWin32Window owner)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = DownloadPageUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, "Unable to open plugin download page: " + ex.Message, "Plugin Download", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
