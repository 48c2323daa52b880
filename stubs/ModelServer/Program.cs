// STAND-IN for a model server (an OpenAI-style chat-completions endpoint). It is not a language
// model: every answer is computed from the request it was sent, by one fixed edit ("tidy": runs
// of spaces collapse to one, an immediately repeated word is dropped), in the shape the request's
// prompt asks for:
//   - connection probes ("Return OK." / "Reply with OK only.")      -> "OK"
//   - editor polish / LQA (text after "[Current translation to process]") -> tidied text, or
//     "未见错误" when nothing changes; translate -> tidied source; explain -> one plain sentence
//   - batch polish (text after "Target" / "【译文】")               -> tidied target (tidied source
//     when the target is empty)
//   - AI QA segment check (system asks for {"issues":[]})           -> {"issues":[...]} per segment
//   - AI QA rule-finding review (system asks for {"reviews":...})  -> {"reviews":[...]}
//   - TM Cleaner audit (system asks for is_error / suggested_fix)    -> one verdict object
// `usage` counts tokens from the text lengths (one per CJK character, one per 4 other characters);
// a system prompt seen before counts as prompt-cache hit. Requests without a Bearer key get 401,
// malformed requests get 400.
//
// Start:  mono ModelServer.exe <port>         (listens on http://127.0.0.1:<port>/v1/chat/completions)
// Point the settings at it: BaseUrl "http://127.0.0.1:<port>/v1", any model name, any API key
// (config.json / api_config.json via the settings form, TM Cleaner's tm_cleaner_api_config.json).
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModelServer
{
    public static class Program
    {
        private static readonly ConcurrentDictionary<string, bool> SeenSystemPrompts = new ConcurrentDictionary<string, bool>();

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: ModelServer <port>");
                return 2;
            }

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("ModelServer stand-in listening on http://127.0.0.1:" + port + "/v1/chat/completions");
            while (listener.IsListening)
            {
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => Handle(context));
            }
            return 0;
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                HttpListenerRequest request = context.Request;
                string path = request.Url.AbsolutePath.TrimEnd('/');
                if (!path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
                {
                    Reply(context, 404, Error("unknown path " + path));
                    return;
                }
                if (!string.Equals(request.HttpMethod, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    Reply(context, 405, Error("use POST"));
                    return;
                }
                string auth = request.Headers["Authorization"] ?? string.Empty;
                // Any non-empty Bearer key is accepted. A real chat-completions service checks the
                // key and answers 401 for an unknown one.
                if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Substring(7).Trim().Length == 0)
                {
                    Reply(context, 401, Error("missing API key"));
                    return;
                }

                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                string problem;
                JObject answer = Answer(body, out problem);
                if (answer == null)
                {
                    Reply(context, 400, Error(problem));
                    return;
                }
                Reply(context, 200, answer);
            }
            catch (Exception ex)
            {
                try { Reply(context, 500, Error(ex.Message)); } catch { }
            }
        }

        /// <summary>
        /// Returns the chat-completion object, or null with the reason when the request is malformed.
        /// </summary>
        public static JObject Answer(string body, out string problem)
        {
            problem = null;
            JObject root;
            try
            {
                root = JObject.Parse(body ?? string.Empty);
            }
            catch (JsonException ex)
            {
                problem = "body is not a JSON object: " + ex.Message;
                return null;
            }

            // Any model name is accepted and echoed back. A real service rejects a model it does
            // not serve.
            string model = root.Value<string>("model");
            var messages = root["messages"] as JArray;
            if (string.IsNullOrWhiteSpace(model)) { problem = "model is required"; return null; }
            if (messages == null || messages.Count == 0) { problem = "messages must be a non-empty array"; return null; }

            string system = string.Empty, user = string.Empty;
            foreach (JToken message in messages)
            {
                string role = message.Type == JTokenType.Object ? message.Value<string>("role") : null;
                JToken content = message.Type == JTokenType.Object ? message["content"] : null;
                if (role == null || content == null || content.Type != JTokenType.String)
                {
                    problem = "each message needs a role and a string content";
                    return null;
                }
                // System messages are concatenated and only the last user message is kept.
                // Assistant messages are ignored, whereas a real model reads the whole
                // conversation in order.
                if (role == "system") system += content.ToString();
                else if (role == "user") user = content.ToString();
            }

            string reply;
            try
            {
                reply = Compose(system, user);
            }
            catch (JsonException ex)
            {
                problem = "the prompt asks for a JSON answer but the user message is not JSON: " + ex.Message;
                return null;
            }
            // max_tokens only caps the reported completion count. The reply is never cut and
            // finish_reason stays "stop", while a real service truncates the text and reports
            // "length".
            int? maxTokens = root.Value<int?>("max_tokens");
            int promptTokens = CountTokens(system) + CountTokens(user);
            int completionTokens = CountTokens(reply);
            if (maxTokens.HasValue && maxTokens.Value > 0 && completionTokens > maxTokens.Value)
            {
                completionTokens = maxTokens.Value;
            }
            int cacheHit = system.Length > 0 && !SeenSystemPrompts.TryAdd(system, true) ? CountTokens(system) : 0;

            // Parameters such as stream and temperature are ignored, so the reply is always one
            // complete JSON object, never a streamed response.
            return new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["model"] = model,
                ["choices"] = new JArray
                {
                    new JObject
                    {
                        ["index"] = 0,
                        ["message"] = new JObject { ["role"] = "assistant", ["content"] = reply },
                        ["finish_reason"] = "stop"
                    }
                },
                ["usage"] = new JObject
                {
                    ["prompt_tokens"] = promptTokens,
                    ["completion_tokens"] = completionTokens,
                    ["total_tokens"] = promptTokens + completionTokens,
                    ["prompt_cache_hit_tokens"] = cacheHit,
                    ["prompt_cache_miss_tokens"] = promptTokens - cacheHit
                }
            };
        }

        private static string Compose(string system, string user)
        {
            string u = user.Trim();
            if (u == "Return OK." || u == "Reply with OK only.")
                return "OK";

            bool chinese = system.Contains("Simplified Chinese") || system.Contains("简体中文");

            if (system.Contains("{\"issues\":[]}"))
                return QaIssues(user, chinese);
            if (system.Contains("{\"reviews\":"))
                return QaReviews(user, chinese);
            if (system.Contains("is_error") && system.Contains("suggested_fix"))
                return TmVerdict(user);

            // Editor actions (SegmentProcessor: BuildAdvancedPromptContentAsync labels).
            string current = After(user, "[Current translation to process]:\n") ?? After(user, "【需处理当前译文】:\n");
            if (current != null)
            {
                string tidied = Tidy(current);
                return tidied == current.Trim() ? "未见错误" : tidied;
            }
            string toExplain = After(user, "[Source text to explain]:\n") ?? After(user, "【需解释原文】:\n");
            if (toExplain != null)
            {
                int words = Regex.Matches(toExplain, @"\p{L}+|\p{N}+").Count;
                return chinese
                    ? "原文大意：" + Tidy(toExplain) + "（共 " + words + " 个词）。"
                    : "The source says: \"" + Tidy(toExplain) + "\" (" + words + " words).";
            }
            string toTranslate = After(user, "[Source text to process]:\n") ?? After(user, "【需处理原文】:\n");
            if (toTranslate != null)
                return Tidy(toTranslate);

            // Batch polish (AIBatchBilingualProcessor: "Source\n…\n\nTarget\n…").
            string target = After(user, "\n\nTarget\n") ?? After(user, "\n\n【译文】\n");
            if (target != null)
            {
                target = CutAt(target, "\nPolish the target into natural", "\n请将译文润色为");
                if (target.Trim().Length == 0)
                    target = After(user, "Source\n") ?? After(user, "【原文】\n") ?? string.Empty; // empty target: translate
                return Tidy(target);
            }

            return Tidy(user);
        }

        private static string QaIssues(string user, bool chinese)
        {
            JObject payload = JObject.Parse(user);
            var issues = new JArray();
            foreach (JToken segment in (payload["segments"] as JArray) ?? new JArray())
            {
                string target = segment.Value<string>("pairedTarget") ?? string.Empty;
                string tidied = Tidy(target);
                if (tidied == target.Trim()) continue;
                Match repeated = RepeatedWord.Match(target);
                string evidence = repeated.Success ? repeated.Value : DoubledSpaces.Match(target).Value;
                issues.Add(new JObject
                {
                    ["segmentId"] = segment.Value<string>("id"),
                    ["issueType"] = repeated.Success ? "Grammar" : "Style",
                    ["severity"] = "Minor",
                    ["confidence"] = 0.9,
                    ["evidence"] = evidence,
                    ["explanation"] = repeated.Success
                        ? (chinese ? "译文中有重复的词。" : "The target repeats a word.")
                        : (chinese ? "译文中有多余的空格。" : "The target contains doubled spaces."),
                    ["suggestedTarget"] = tidied,
                    ["canAutoApply"] = true
                });
            }
            return new JObject { ["issues"] = issues }.ToString(Formatting.None);
        }

        private static string QaReviews(string user, bool chinese)
        {
            JObject payload = JObject.Parse(user);
            var reviews = new JArray();
            foreach (JToken issue in (payload["issues"] as JArray) ?? new JArray())
            {
                string target = issue.Value<string>("pairedTarget") ?? string.Empty;
                string tidied = Tidy(target);
                bool changed = tidied != target.Trim();
                reviews.Add(new JObject
                {
                    ["issueId"] = issue.Value<string>("issueId"),
                    ["status"] = changed ? "valid" : "needsHumanReview",
                    ["severity"] = issue.Value<string>("severity") ?? "Minor",
                    ["explanation"] = changed
                        ? (chinese ? "译文可以整理，规则发现成立。" : "The target can be tidied; the rule finding holds.")
                        : (chinese ? "译文本身无明显问题，需人工确认。" : "Nothing obvious in the target; a human should confirm."),
                    ["suggestedTarget"] = changed ? tidied : string.Empty
                });
            }
            return new JObject { ["reviews"] = reviews }.ToString(Formatting.None);
        }

        private static string TmVerdict(string user)
        {
            string target = After(user, "Target text with text-equivalent tag content only:\n") ?? string.Empty;
            string tidied = Tidy(target);
            bool isError = target.Trim().Length > 0 && tidied != target.Trim();
            return new JObject
            {
                ["score"] = isError ? 60 : 100,
                ["is_error"] = isError,
                ["error_type"] = isError ? "Style" : string.Empty,
                ["reason"] = isError ? "The target has doubled spaces or a repeated word." : "No defect found.",
                ["suggested_fix"] = isError ? tidied : string.Empty
            }.ToString(Formatting.None);
        }

        private static readonly Regex RepeatedWord = new Regex(@"\b(\p{L}+)(\s+)\1\b", RegexOptions.IgnoreCase);
        private static readonly Regex DoubledSpaces = new Regex(@" {2,}");

        /// <summary>The one fixed edit: collapse runs of spaces, drop an immediately repeated word.</summary>
        public static string Tidy(string text)
        {
            string result = DoubledSpaces.Replace(text ?? string.Empty, " ");
            result = RepeatedWord.Replace(result, "$1");
            return result.Trim();
        }

        /// <summary>The text after the label up to the next blank line, or null when the label is absent.</summary>
        private static string After(string text, string label)
        {
            int at = text.IndexOf(label, StringComparison.Ordinal);
            if (at < 0) return null;
            return CutAt(text.Substring(at + label.Length), "\n\n");
        }

        private static string CutAt(string text, params string[] ends)
        {
            foreach (string end in ends)
            {
                int at = text.IndexOf(end, StringComparison.Ordinal);
                if (at >= 0) text = text.Substring(0, at);
            }
            return text;
        }

        public static int CountTokens(string text)
        {
            // An estimate from character classes, not a real tokenizer. Characters from U+2E80 up
            // count 1 and others 0.25, rounded up, so "abcde" counts 2.
            double tokens = (text ?? string.Empty).Sum(c => c >= '\u2E80' ? 1.0 : 0.25);
            return (int)Math.Ceiling(tokens);
        }

        private static JObject Error(string message)
        {
            return new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error" } };
        }

        private static void Reply(HttpListenerContext context, int status, JObject body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.OutputStream.Close();
        }
    }
}
