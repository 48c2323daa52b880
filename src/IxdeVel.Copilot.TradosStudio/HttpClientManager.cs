using System;
using System.Net.Http;
using System.Threading;

namespace IxdeVel.Copilot.TradosStudio
{
    /// <summary>
    /// 全局静态 HttpClient 单例管理器，复用 TCP 连接。
    /// 请求级超时由调用方用 CancellationTokenSource 控制（CTS 绑定到 SendAsync 的 cancellationToken）。
    /// </summary>
    public static class HttpClientManager
    {
        /// <summary>
        /// A single client is shared process-wide; its own Timeout is infinite, so timeouts come
        /// from caller tokens.
        /// </summary>
        private static readonly Lazy<HttpClient> _instance = new Lazy<HttpClient>(() =>
        {
            return new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        });

        /// <summary>
        /// 全局唯一的 HttpClient 实例
        /// </summary>
        public static HttpClient Instance => _instance.Value;

        /// <summary>
        /// 初始化 ServicePointManager 参数（在插件启动时调用一次）
        /// </summary>
        public static void Initialize()
        {
            // 提高并发连接数（默认 2，LLM QA 并发时会成瓶颈）
            System.Net.ServicePointManager.DefaultConnectionLimit = 50;

            // 触发单例初始化
            _ = _instance.Value;
        }

        /// <summary>
        /// 创建带请求级超时的 CancellationTokenSource（超时后自动取消请求）
        /// </summary>
        public static CancellationTokenSource CreateTimeoutToken(int timeoutSeconds)
        {
            // The caller owns and must dispose the returned source. Zero or negative seconds give
            // a token that cancels at once or throws, as CancelAfter does.
            var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
            return cts;
        }
    }
}
