/*
 * STAND-IN for the external chat-completions service (an OpenAI-style /v1/chat/completions) and
 * for the Player2 local app's /v1/health and /v1/login/web/{id}. It listens on 127.0.0.1, and as
 * localhost (the name the Player2 calls use), on the port it is given and writes each reply from
 * the request it got: the situation facts in the user prompt and the speaker named in the system
 * prompt. A wrong key gives HTTP 401, an empty model HTTP 400, an unknown path HTTP 404.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace LanviTroStubs
{
    /// <summary>
    /// Unlike the real service, replies come from fixed text patterns applied to the prompts, never
    /// from a model, and a reply carries only id, object, model and choices, with no usage or
    /// created fields.
    /// </summary>
    public class ChatService : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public int Port { get; }
        public string ApiKey { get; }
        public int RequestCount;
        public string LastUserPrompt;

        public string EndpointUrl => $"http://127.0.0.1:{Port}/v1/chat/completions";

        /// <summary>Port 0 picks a free port.</summary>
        public ChatService(int port, string apiKey)
        {
            Port = port > 0 ? port : FreePort();
            ApiKey = apiKey;
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            listener.Prefixes.Add($"http://localhost:{Port}/");
            listener.Start();
            Task.Run(Serve);
        }

        private static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); }
                catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Reply(ctx, 500, JsonSerializer.Serialize(new { error = new { message = ex.Message } })); }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            if (ctx.Request.HttpMethod == "GET" && path == "/v1/health")
            {
                Reply(ctx, 200, "{\"client_version\":\"stand-in\"}");
                return;
            }
            if (ctx.Request.HttpMethod == "POST" && path.StartsWith("/v1/login/web/"))
            {
                string clientId = path.Substring("/v1/login/web/".Length);
                Reply(ctx, 200, JsonSerializer.Serialize(new { p2Key = "p2-" + clientId }));
                return;
            }
            if (ctx.Request.HttpMethod != "POST" || path != "/v1/chat/completions")
            {
                Reply(ctx, 404, "{\"error\":{\"message\":\"not found\"}}");
                return;
            }
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            bool player2 = (ctx.Request.Headers["player2-game-key"] ?? "") != "";
            if (!player2 && auth != "Bearer " + ApiKey)
            {
                Reply(ctx, 401, "{\"error\":{\"message\":\"invalid api key\"}}");
                return;
            }
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            string model = root.TryGetProperty("model", out var m) ? m.GetString() : "";
            if (string.IsNullOrEmpty(model))
            {
                Reply(ctx, 400, "{\"error\":{\"message\":\"model is required\"}}");
                return;
            }
            string system = "", user = "";
            // Only the last system and the last user message count; assistant messages and earlier
            // turns are ignored, while the real service reads the whole list.
            foreach (var msg in root.GetProperty("messages").EnumerateArray())
            {
                string role = msg.GetProperty("role").GetString();
                string content = msg.GetProperty("content").GetString() ?? "";
                if (role == "system") system = content; else if (role == "user") user = content;
            }
            System.Threading.Interlocked.Increment(ref RequestCount);
            LastUserPrompt = user;
            string reply = Compose(system, user);
            // A stream flag in the request is ignored: the answer is always one JSON body, never
            // server-sent events as the real service sends when streaming.
            Reply(ctx, 200, JsonSerializer.Serialize(new
            {
                id = "chatcmpl-" + RequestCount,
                @object = "chat.completion",
                model,
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } }
            }));
        }

        /// <summary>Writes the chat lines from the prompts.</summary>
        public static string Compose(string system, string user)
        {
            var exact = Regex.Match(system, @"Reply with exactly:\s*(\S+)");
            if (exact.Success) return exact.Groups[1].Value;

            string situation = user;
            var sit = Regex.Match(user, @"(?:Current situation:|当前情况：)\s*(.*)");
            if (sit.Success) situation = sit.Groups[1].Value;
            var facts = situation.Split(new[] { ';', '；', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(f => f.Trim()).Where(f => f.Length > 0).ToList();
            if (facts.Count == 0) facts.Add("this stream");

            int count = 3;
            var range = Regex.Match(user, @"(\d+)\s*-\s*(\d+)");
            if (range.Success) count = Math.Max(1, (int.Parse(range.Groups[1].Value) + int.Parse(range.Groups[2].Value)) / 2);
            var who = Regex.Match(system, @"Your identity: viewer ([^,.]+)");
            string speaker = who.Success ? who.Groups[1].Value.Trim() : "chat";

            string[] forms = { "{0}? nice", "wait, {0}", "{0}... classic", "chat, look: {0}", "{0} lol" };
            var lines = new List<string>();
            for (int i = 0; i < count; i++)
            {
                string fact = facts[i % facts.Count];
                string line = string.Format(forms[i % forms.Length], fact);
                if (i == 0) line = speaker + " here, " + line;
                lines.Add(line);
            }
            return string.Join("\n", lines);
        }

        private static void Reply(HttpListenerContext ctx, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }
    }
}
