/*
 * Probes an MCP server over HTTP by sending the JSON-RPC initialize request, the initialized
 * notification and tools/list in that order, and reduces the outcome to an McpHealthResult.
 * ProbeAsync caps the whole run at 20 seconds. ProbeCoreAsync carries the server's session id from
 * one response into the following requests. A 401 or 403 at any step gives needsAuthentication,
 * cancellation gives timeout, and any other failure or malformed reply gives unavailable. A
 * well-formed tools list gives connected or noTools together with the tool count.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace IxneMex {
    /// <summary>
    /// State is set by ProbeCoreAsync to connected, needsAuthentication, noTools, timeout or
    /// unavailable, and ToolCount is set only from a successful tools/list reply.
    /// </summary>
    public sealed class McpHealthResult {
        public string State;
        public int ToolCount;
        /// <summary>
        /// Only connected and needsAuthentication have their own text, so noTools, timeout and
        /// unavailable all get the last, generic message.
        /// </summary>
        public string Text {
            get {
                if (State == "connected") {
                    return "MCP: доступны инструменты ("
                        + ToolCount + "). Проверены initialize и tools/list; генерация не выполнялась.";
                }
                if (State == "needsAuthentication") {
                    return "MCP: требуется вход. Модели подключены отдельно; конфигурация MCP не подтверждает доступность инструментов.";
                }
                return "MCP: доступность инструментов не подтверждена. Модели и выбранные навыки проверяются отдельно.";
            }
        }
    }

    public static class McpHealth {
        /// <summary>
        /// Returns null when the parsed value is not a JSON object, so callers test for null
        /// instead of catching a cast failure.
        /// </summary>
        static Dictionary<string, object> Obj(object x) {
            return x as Dictionary<string, object>;
        }

        /// <summary>
        /// Reading Exception in a fault-only continuation marks an abandoned task's failure as
        /// observed, so it is not raised later as an unobserved task exception.
        /// </summary>
        static void Observe(Task task) {
            task.ContinueWith(t => { var ignored = t.Exception; },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Lets a caller stop waiting on a task that takes no token. If cancellation comes first,
        /// the task keeps running and its fault is observed, and an OperationCanceledException is
        /// thrown. If the task finishes first, awaiting it rethrows any exception it has.
        /// </summary>
        static async Task Bounded(Task task, CancellationToken cancel) {
            var stop = new TaskCompletionSource<bool>();
            using (cancel.Register(() => stop.TrySetResult(true))) {
                Task finished = await Task.WhenAny(task, stop.Task).ConfigureAwait(false);
                if (!ReferenceEquals(finished, task)) {
                    Observe(task);
                    cancel.ThrowIfCancellationRequested();
                }
                await task.ConfigureAwait(false);
            }
        }

        public static async Task<McpHealthResult> ProbeAsync(HttpClient client, string token, CancellationToken cancel) {
            // The linked source cancels when the caller cancels or after 20 seconds, whichever
            // comes first, and it is disposed after the probe.
            using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel)) {
                linked.CancelAfter(TimeSpan.FromSeconds(20));
                return await ProbeCoreAsync(client, token, linked.Token);
            }
        }

        static async Task<McpHealthResult> ProbeCoreAsync(HttpClient client, string token, CancellationToken cancel) {
            try {
                // This static setting is process-wide and replaces the whole protocol set with TLS
                // 1.2 alone.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string session = null;
                var serializer = new JavaScriptSerializer();
                // Step i=0 is initialize with id 1, i=1 is the notification with no id, and i=2 is
                // tools/list with id 3.
                for (int i = 0; i < 3; i++) {
                    string method = i == 0 ? "initialize"
                        : i == 1 ? "notifications/initialized" : "tools/list";
                    var body = new Dictionary<string, object> {
                        { "jsonrpc", "2.0" }, { "method", method }
                    };
                    if (i != 1) body["id"] = i + 1;
                    if (i == 0) body["params"] = new {
                        protocolVersion = "2025-03-26",
                        capabilities = new { },
                        clientInfo = new { name = "zenmetra-health", version = "0.4.7" }
                    };
                    using (var req = new HttpRequestMessage(HttpMethod.Post,
                        "https://api.alretia.ai/mcp")) {
                        // The server may answer with a plain JSON body or with a server-sent event
                        // stream, and the parsing below handles both.
                        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
                        if (!string.IsNullOrEmpty(token)) {
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                        }
                        if (session != null) {
                            req.Headers.TryAddWithoutValidation("Mcp-Session-Id", session);
                        }
                        // The protocol-version header goes only on requests sent after initialize.
                        if (i > 0) {
                            req.Headers.TryAddWithoutValidation("MCP-Protocol-Version", "2025-03-26");
                        }
                        req.Content = new StringContent(serializer.Serialize(body),
                            Encoding.UTF8, "application/json");
                        // ResponseHeadersRead lets the status and session header be checked before
                        // any body is read.
                        using (var rsp = await client.SendAsync(req,
                            HttpCompletionOption.ResponseHeadersRead, cancel)) {
                            if (rsp.StatusCode == HttpStatusCode.Unauthorized
                                || rsp.StatusCode == HttpStatusCode.Forbidden) {
                                return new McpHealthResult { State = "needsAuthentication" };
                            }
                            if (!rsp.IsSuccessStatusCode) {
                                return new McpHealthResult { State = "unavailable" };
                            }
                            IEnumerable<string> ids;
                            // Only the first header value is taken, and a later response may
                            // replace it. A value longer than 512 characters fails the probe.
                            if (rsp.Headers.TryGetValues("Mcp-Session-Id", out ids)) {
                                foreach (string id in ids) {
                                    if (id.Length > 512) {
                                        return new McpHealthResult { State = "unavailable" };
                                    }
                                    session = id;
                                    break;
                                }
                            }
                            // The status of the notification's response is still checked, but its
                            // body is never read.
                            if (i == 1) continue;
                            // Bodies over 2 * 1024 * 1024 = 2,097,152 bytes make buffering fail,
                            // which ends as unavailable, and cancellation during buffering ends as
                            // timeout.
                            await Bounded(rsp.Content.LoadIntoBufferAsync(2 * 1024 * 1024),
                                cancel);
                            string text = await rsp.Content.ReadAsStringAsync();
                            Dictionary<string, object> message = null;
                            // A body starting with "{" is one JSON message. Otherwise each data:
                            // line is parsed, after Trim strips spaces and a trailing carriage
                            // return, and the last object with any id is kept. A data: line that
                            // is not valid JSON throws, which ends as unavailable.
                            if (text.TrimStart().StartsWith("{")) {
                                message = Obj(serializer.DeserializeObject(text));
                            } else {
                                foreach (string line in text.Split('\n')) {
                                    if (!line.StartsWith("data:")) continue;
                                    var d = Obj(serializer.DeserializeObject(line.Substring(5).Trim()));
                                    if (d != null && d.ContainsKey("id")) message = d;
                                }
                            }
                            // The reply must be a JSON-RPC success that has a result and no error
                            // member.
                            if (message == null || message.ContainsKey("error")
                                || !message.ContainsKey("result")) {
                                return new McpHealthResult { State = "unavailable" };
                            }
                            var result = Obj(message["result"]);
                            if (result == null) {
                                return new McpHealthResult { State = "unavailable" };
                            }
                            // Only the presence of protocolVersion and capabilities is checked,
                            // not their values.
                            if (i == 0 && (!result.ContainsKey("protocolVersion")
                                || !result.ContainsKey("capabilities"))) {
                                return new McpHealthResult { State = "unavailable" };
                            }
                            // JavaScriptSerializer turns JSON arrays into object[]. One entry
                            // without a string name fails the whole probe, and an empty array
                            // gives noTools with a count of 0.
                            if (i == 2) {
                                object rawTools;
                                if (!result.TryGetValue("tools", out rawTools)
                                    || !(rawTools is object[])) {
                                    return new McpHealthResult { State = "unavailable" };
                                }
                                object[] tools = (object[])rawTools;
                                foreach (var item in tools) {
                                    var tool = Obj(item);
                                    if (tool == null || !tool.ContainsKey("name")
                                        || !(tool["name"] is string)) {
                                        return new McpHealthResult { State = "unavailable" };
                                    }
                                }
                                return new McpHealthResult {
                                    State = tools.Length > 0 ? "connected" : "noTools",
                                    ToolCount = tools.Length
                                };
                            }
                        }
                    }
                }
            } catch (OperationCanceledException) {
                // Both the caller's token and the 20-second limit land here, as does HttpClient's
                // own timeout, which surfaces as TaskCanceledException.
                return new McpHealthResult { State = "timeout" };
            } catch {
            }
            // Reached only after the catch-all swallows some other exception, because the third
            // pass of the loop always returns.
            return new McpHealthResult { State = "unavailable" };
        }
    }
}
