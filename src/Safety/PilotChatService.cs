using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Lanratra.VPN.Services;

namespace Lanratra.VPN.Safety
{
    /// <summary>
    /// A turn in the conversation. Only the role and the text are sent.
    /// </summary>
    public sealed class PilotTurn
    {
        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("text")]
        public string Text { get; set; }

        public static PilotTurn User(string text)
        {
            // These role strings must match exactly the ones Trim expects, or the turn is skipped.
            return new PilotTurn { Role = "user", Text = text };
        }

        public static PilotTurn Assistant(string text)
        {
            return new PilotTurn { Role = "assistant", Text = text };
        }
    }

    /// <summary>
    /// What Pilot said back. <see cref="Id"/> identifies the reply for feedback.
    /// <see cref="Actions"/> holds only the action words this client knows, so an answer
    /// naming an unknown action is never rendered as a button that does nothing.
    /// </summary>
    public sealed class PilotReply
    {
        public string Text { get; set; }

        public string Id { get; set; }

        public List<string> Actions { get; set; } = new List<string>();

        /// <summary>False for the notices the service chooses itself.</summary>
        public bool FromCloud { get; set; }

        /// <summary>True when offering the question again could help; false for the plan notice.</summary>
        public bool Retry { get; set; }
    }

    /// <summary>
    /// Ask Pilot. Chat that answers from the facts the app supplies and from the last few
    /// turns. The <c>conversationId</c> groups one screen's turns.
    ///
    /// If the request fails for any reason — offline, timeout, anything unexpected — the
    /// screen still shows a calm notice and never a raw error.
    /// </summary>
    public static class PilotChatService
    {
        /// <summary>The longest question that is sent.</summary>
        public const int MaxQuestion = 500;

        /// <summary>Six turns of context and nothing older.</summary>
        public const int MaxTurns = 6;

        /// <summary>A stored turn never holds more than this, even if one did arrive longer.</summary>
        private const int MaxTurnText = 800;

        public const string PlanText =
            "Ask Pilot is included with Lanratra plans.";

        public const string GenericText =
            "Pilot couldn't answer just now. Please ask again in a moment.";

        public const string OfflineText =
            "You're offline, so Pilot can't answer right now. Check your internet " +
            "connection, then ask again.";

        public const string SlowText =
            "Pilot took too long to answer. Please ask again.";

        public const string UnavailableText =
            "Ask Pilot isn't available right now. Please try again later.";

        public const string BusyText =
            "Ask Pilot is busy. Try again in a minute.";

        /// <summary>The actions a Pilot reply is allowed to offer. A word outside this closed
        /// set is dropped rather than become a button that does nothing.</summary>
        private static readonly HashSet<string> KnownActions = new HashSet<string>(StringComparer.Ordinal)
        {
            "connect", "wifiGuard", "killSwitch", "runCheck"
        };

        /// <summary>
        /// Lazy builds one shared client on first use, and only once even when first calls race.
        /// </summary>
        private static readonly Lazy<HttpClient> Http = new Lazy<HttpClient>(() =>
        {
            ApiClient.Initialize();
            // Passing true lets the client dispose the handler chain along with itself.
            HttpClient client = new HttpClient(new AuthRefreshHandler(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                UseCookies = false
            }), true);

            // This timeout bounds every request. For feedback, which has no token, it is the only
            // limit.
            client.Timeout = TimeSpan.FromSeconds(45);
            ApiClient.ApplyDefaultHeaders(client.DefaultRequestHeaders);
            return client;
        });

        /// <summary>
        /// A fresh conversation identifier. Lower-cased hyphenated UUID.
        /// </summary>
        public static string NewConversationId()
        {
            // The "D" format gives 36 characters, hyphenated, here in lower case.
            return Guid.NewGuid().ToString("D").ToLowerInvariant();
        }

        /// <summary>
        /// Cut an over-limit question down before it is sent. The first
        /// <see cref="MaxQuestion"/> characters are kept.
        /// </summary>
        public static string ClipQuestion(string question)
        {
            string text = (question ?? "").Trim();
            // Null becomes empty and outer spaces are trimmed before measuring, so a 600-character
            // question keeps its first 500.
            return text.Length > MaxQuestion ? text.Substring(0, MaxQuestion) : text;
        }

        public static async Task<PilotReply> AskAsync(
            string question,
            IList<PilotTurn> history,
            Dictionary<string, object> facts,
            string conversationId,
            CancellationToken token)
        {
            string text = ClipQuestion(question);
            // An empty or all-whitespace question sends nothing and offers no retry.
            if (text.Length == 0)
                return Notice(GenericText);

            var payload = new Dictionary<string, object>
            {
                { "question", text },
                { "facts", facts ?? new Dictionary<string, object>() },
                { "history", Trim(history) },
                { "platform", "windows" },
                { "appVersion", DeviceInfo.AppVersion ?? "" },
                { "conversationId", string.IsNullOrEmpty(conversationId) ? NewConversationId() : conversationId },
                { "store", false }
            };

            try
            {
                HttpRequestMessage request = ApiClient.CreateRequest(
                    HttpMethod.Post, ApiConfig.ApiBaseUrl + "/pilot/ask", payload);
                using (HttpResponseMessage response = await Http.Value
                    .SendAsync(request, token).ConfigureAwait(false))
                {
                    // A missing content body is read as empty, which Parse turns into null.
                    string body = response.Content != null
                        ? await response.Content.ReadAsStringAsync().ConfigureAwait(false)
                        : "";
                    // The body is parsed before the status check because error responses carry the
                    // code and message that ErrorText reads.
                    JObject obj = Parse(body);

                    if (!response.IsSuccessStatusCode)
                    {
                        VpnLog.Write("Ask Pilot returned " + (int)response.StatusCode +
                            " " + Str(obj, "code"), "Warning");

                        string error = ErrorText((int)response.StatusCode, obj);
                        // Only the plan notice withholds the retry offer.
                        return Notice(error, error != PlanText);
                    }

                    // The answer is read from data and falls back to the root.
                    JObject data = (obj != null ? obj["data"] as JObject : null) ?? obj;
                    string answer = Str(data, "answer");

                    // A success with no usable answer text is shown as the generic notice with
                    // retry.
                    if (String.IsNullOrWhiteSpace(answer))
                        return Notice(GenericText, true);

                    var reply = new PilotReply { Text = answer.Trim(), Id = Str(data, "id"), FromCloud = true };

                    // Only the words this build knows about — the array is a closed set,
                    // so a word the service invents is dropped rather than rendered.
                    var actions = data != null ? data["actions"] as JArray : null;
                    if (actions != null)
                    {
                        foreach (JToken t in actions)
                        {
                            // Non-string entries such as numbers or objects are ignored.
                            if (t.Type != JTokenType.String) continue;
                            string id = (string)t;
                            // Matching is ordinal and case-sensitive, and a repeated word yields
                            // one button.
                            if (KnownActions.Contains(id) && !reply.Actions.Contains(id))
                                reply.Actions.Add(id);
                        }
                    }

                    return reply;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only a cancellation the caller asked for propagates to the caller. Every other
                // failure below becomes a notice.
                throw;
            }
            catch (OperationCanceledException)
            {
                // The caller's token is not cancelled here, so this is treated as the 45-second
                // client timeout and shown as the slow notice.
                return Notice(SlowText, true);
            }
            catch (HttpRequestException ex)
            {
                VpnLog.Write("Ask Pilot unreachable: " + (ex.InnerException ?? ex).Message, "Warning");
                return Notice(OfflineText, true);
            }
            catch (Exception ex)
            {
                VpnLog.Write("Ask Pilot failed: " + ex.Message, "Warning");
                return Notice(GenericText, true);
            }
        }

        /// <summary>
        /// What a non-2xx status means. On 429 the service's own sentence is shown when it
        /// sent one.
        /// </summary>
        private static string ErrorText(int status, JObject obj)
        {
            string code = Str(obj, "code");
            string message = Str(obj, "message");

            // The order matters. A plan code wins over any status, even 429. The ai_unavailable
            // code counts whatever the status.
            if (status == 402 || code == "plan") return PlanText;
            // The service's own 429 sentence is trimmed and shown in place of the busy notice.
            if (status == 429) return !String.IsNullOrWhiteSpace(message) ? message.Trim() : BusyText;
            if (status == 503 || code == "ai_unavailable") return UnavailableText;
            return GenericText;
        }

        /// <summary>
        /// Feedback on one reply: its id, a vote and an optional note. The returned flag
        /// tells whether the record landed.
        /// </summary>
        public static async Task<bool> SendFeedbackAsync(string id, bool helpful, string note = null)
        {
            // With no reply id nothing is sent.
            if (String.IsNullOrEmpty(id)) return false;

            var payload = new Dictionary<string, object>
            {
                { "id", id },
                { "helpful", helpful }
            };
            if (!String.IsNullOrWhiteSpace(note)) payload["note"] = note.Trim();

            try
            {
                HttpRequestMessage request = ApiClient.CreateRequest(
                    HttpMethod.Post, ApiConfig.ApiBaseUrl + "/pilot/feedback", payload);
                // No cancellation token is passed, so only the client timeout stops this request.
                using (HttpResponseMessage response = await Http.Value.SendAsync(request)
                    .ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                VpnLog.Write("Pilot feedback not sent: " + ex.Message, "Warning");
                return false;
            }
        }

        /// <summary>
        /// Up to six turns, oldest first, roles strictly alternating starting with the
        /// customer and ending on Pilot's reply. A turn out of order is skipped.
        /// </summary>
        private static List<PilotTurn> Trim(IList<PilotTurn> history)
        {
            var clean = new List<PilotTurn>();
            if (history != null)
            {
                foreach (PilotTurn turn in history)
                {
                    // Null or blank turns are dropped without advancing the alternation.
                    if (turn == null || String.IsNullOrWhiteSpace(turn.Text)) continue;

                    // The expected role follows the count kept so far. For user, user, assistant,
                    // the second user turn is skipped, leaving user then assistant.
                    string expected = clean.Count % 2 == 0 ? "user" : "assistant";
                    if (turn.Role != expected) continue;

                    string text = turn.Text.Trim();
                    if (text.Length > MaxTurnText) text = text.Substring(0, MaxTurnText);
                    clean.Add(new PilotTurn { Role = turn.Role, Text = text });
                }
            }

            // The answer closes the thread.
            if (clean.Count % 2 == 1) clean.RemoveAt(clean.Count - 1);

            // Only the newest six turns are kept. Ten turns skip the first four. Because the count
            // is even by now, the kept slice still starts with a user turn.
            return clean.Count <= MaxTurns ? clean : clean.Skip(clean.Count - MaxTurns).ToList();
        }

        /// <summary>
        /// A notice chosen by the client; <see cref="PilotReply.Retry"/> offers the question
        /// again when set.
        /// </summary>
        private static PilotReply Notice(string text, bool retry = false)
        {
            // A notice has no id and no actions, so it cannot take feedback or show buttons.
            return new PilotReply { Text = text, FromCloud = false, Retry = retry };
        }

        private static JObject Parse(string json)
        {
            if (String.IsNullOrWhiteSpace(json)) return null;
            // Invalid JSON, or JSON whose root is not an object, both give null.
            try { return JToken.Parse(json) as JObject; }
            catch (JsonException) { return null; }
        }

        private static string Str(JObject obj, string name)
        {
            if (obj == null) return null;
            JToken token = obj[name];
            // Values that are not strings, such as a numeric code, read as null.
            return token != null && token.Type == JTokenType.String ? (string)token : null;
        }
    }
}
