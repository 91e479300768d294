using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Tellatia
{
    /// <summary>
    /// The loopback HTTP server the standalone sign-in page talks to: a page to open in the browser, and an
    /// endpoint it posts the session token to, which only ever listens on 127.0.0.1. The page and its token
    /// never leave the machine.
    ///
    /// Host, Origin and Content-Type are checked on every request, and a post must carry the state this
    /// server was made with.
    /// </summary>
    public sealed partial class LoopbackSignInServer : IDisposable
    {
        public enum MessageKind { Token, Error }

        public readonly struct Message
        {
            public readonly MessageKind Kind;
            public readonly string Value;
            public readonly string Detail;
            public Message(MessageKind kind, string value, string detail) { Kind = kind; Value = value; Detail = detail; }
        }

        public const int MaxHeaderBytes = 8 * 1024;
        public const int MaxBodyBytes  = 16 * 1024;

        const int ReadTimeoutMs = 5000;

        /// <summary>
        /// Written by the pool threads that serve requests and drained on the main thread through
        /// TryDequeue, so it has to be a concurrent queue.
        /// </summary>
        readonly ConcurrentQueue<Message> _inbox = new ConcurrentQueue<Message>();

        readonly string _pageTemplate;
        readonly string _publishableKey;
        readonly string _frontendApi;
        readonly string _template;
        readonly int _refreshIntervalMs;

        TcpListener _listener;
        System.Threading.Thread _thread;
        volatile bool _running;

        /// <summary>
        /// The account the posted token has to belong to, or empty to take any account's.
        /// </summary>
        public volatile string RequiredSubject = "";

        public int Port { get; private set; }
        public string State { get; }
        public string Origin => "http://127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture);
        public string Url => Origin + "/";

        /// <summary>
        /// Whether the page signs the existing session out before building sign-in.
        /// </summary>
        public bool SignOutFirst { get; set; }

        public LoopbackSignInServer(string pageTemplate, AccountSettings settings, string state = null)
        {
            _pageTemplate   = pageTemplate ?? "";
            _publishableKey = settings != null ? settings.clerkPublishableKey ?? "" : "";
            _frontendApi    = settings != null ? settings.FrontendApiHost : "";
            _template       = settings != null ? settings.tokenTemplate ?? "" : "";
            // Seconds are rounded and held to at least 60 before becoming milliseconds, so 0.4
            // gives 60000 and 90.6 gives 91000; with no settings the page refreshes every 600000
            // ms.
            _refreshIntervalMs = settings != null
                ? Math.Max(60, (int)Math.Round(settings.refreshIntervalSeconds)) * 1000
                : 10 * 60 * 1000;
            // A null or empty state means a fresh random one, so two servers made without one
            // never share a state.
            State = string.IsNullOrEmpty(state) ? NewState() : state;
        }

        /// <summary>64 hex digits from the operating system's PRNG, for the round-trip's state check.</summary>
        public static string NewState()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            var sb = new StringBuilder(64);
            foreach (var b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>Compared without stopping at the first difference, so the state cannot be read out by timing.</summary>
        public static bool StateMatches(string expected, string actual)
        {
            // An empty expected state never matches, so a server can't end up accepting a post
            // that simply leaves state out.
            if (string.IsNullOrEmpty(expected) || actual == null || expected.Length != actual.Length) return false;
            var diff = 0;
            // Characters are XORed and ORed together, so the loop always runs the whole length
            // whatever it finds.
            for (var i = 0; i < expected.Length; i++) diff |= expected[i] ^ actual[i];
            return diff == 0;
        }

        public void Start()
        {
            // Port 0 lets the operating system pick a free port, which is read back just below;
            // Origin, Url and the Host check are only correct after Start.
            _listener = new TcpListener(IPAddress.Loopback, 0);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _running = true;
            _thread = new System.Threading.Thread(AcceptLoop)
            {
                IsBackground = true,
                Name = "Tellatia sign-in listener",
            };
            _thread.Start();
        }

        /// <summary>Whether the page has posted something. Main thread again after this returns true.</summary>
        public bool TryDequeue(out Message message) => _inbox.TryDequeue(out message);

        public void Dispose()
        {
            // Clearing the flag before stopping the listener means the accept loop, when
            // AcceptTcpClient throws, sees a shutdown and leaves.
            _running = false;
            try { _listener?.Stop(); } catch (Exception) { /* already down */ }
            _listener = null;
        }

        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;                       // the listener was stopped, so we're being torn down
                }
                // Each connection is served on the thread pool, so a slow client can't hold up the
                // accept loop.
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Without these timeouts a client that opens a connection and never sends
                    // would tie up a pool thread for good.
                    client.ReceiveTimeout = ReadTimeoutMs;
                    client.SendTimeout = ReadTimeoutMs;
                    var stream = client.GetStream();
                    var request = ReadRequest(stream);
                    // A null from ReadRequest covers both a malformed head and an oversized or
                    // cut-off request, and all get the same 400.
                    var response = request == null ? new Response(400, "text/plain; charset=utf-8", "Bad request") : Handle(request);
                    Write(stream, response);
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException)
                {
                    // The client went away mid-response - normal over a loopback socket.
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[tellatia] sign-in listener: " + e.GetType().Name + ": " + e.Message);
                }
            }
        }

        public Response Handle(Request request)
        {
            // Anything but our host is someone else's page reaching this one (DNS rebinding).
            if (request.Header("Host") != "127.0.0.1:" + Port.ToString(CultureInfo.InvariantCulture))
                return new Response(421, "text/plain; charset=utf-8", "Wrong host");

            // The query string is dropped before routing, so "/token?x=1" is handled as "/token".
            var path = request.Path;
            var q = path.IndexOf('?');
            if (q >= 0) path = path.Substring(0, q);

            // Every GET except the favicon gets the page, whatever the path.
            if (request.Method == "GET")
            {
                if (path == "/favicon.ico") return new Response(404, "text/plain; charset=utf-8", "");
                return new Response(200, "text/html; charset=utf-8", BuildPage());
            }
            if (request.Method != "POST")
                return new Response(405, "text/plain; charset=utf-8", "Method not allowed");

            // Only the two routes the page posts to.
            if (path != "/token" && path != "/error")
                return new Response(404, "text/plain; charset=utf-8", "");

            // Our own origin, which is what an XHR from our page sends. Anything else is foreign.
            if (request.Header("Origin") != Origin)
                return new Response(403, "text/plain; charset=utf-8", "Wrong origin");

            // A JSON body makes a browser preflight any cross-origin post, which this server never answers.
            if (!request.Header("Content-Type").StartsWith("application/json", StringComparison.OrdinalIgnoreCase))
                return new Response(415, "text/plain; charset=utf-8", "Send JSON");

            // Both routes are handled only after the host, origin and content-type checks above
            // have passed.
            if (path == "/error")
            {
                ErrorPost error;
                try { error = JsonUtility.FromJson<ErrorPost>(request.Body); }
                catch (ArgumentException) { return new Response(400, "text/plain; charset=utf-8", "Bad JSON"); }
                // JsonUtility gives back default field values for keys that are missing, so a body
                // without state carries "" and fails the state check.
                if (error == null || !StateMatches(State, error.state))
                    return new Response(403, "text/plain; charset=utf-8", "Wrong state");
                // The page controls code and detail, so they are clipped and stripped of control
                // characters before they are queued.
                _inbox.Enqueue(new Message(MessageKind.Error, Clip(error.code, 40), Clip(error.detail, 300)));
                return new Response(204, "text/plain; charset=utf-8", "");
            }

            TokenPost post;
            try { post = JsonUtility.FromJson<TokenPost>(request.Body); }
            catch (ArgumentException) { return new Response(400, "text/plain; charset=utf-8", "Bad JSON"); }
            if (post == null || !StateMatches(State, post.state))
                return new Response(403, "text/plain; charset=utf-8", "Wrong state");
            if (!AccountToken.TryParse(post.token, out var parsed))
                return new Response(400, "text/plain; charset=utf-8", "Not a token");
            // A token that has already expired is refused here instead of being queued.
            if (parsed.ExpiresUtc <= DateTime.UtcNow)
                return new Response(400, "text/plain; charset=utf-8", "Token has expired");
            // Read once into a local because another thread can change RequiredSubject while this
            // check runs.
            var required = RequiredSubject;
            if (!string.IsNullOrEmpty(required) && parsed.Subject != required)
                return new Response(409, "text/plain; charset=utf-8", "Another account");
            // Only a token that passed every check above reaches the inbox; what is queued is the
            // raw posted string.
            _inbox.Enqueue(new Message(MessageKind.Token, post.token, ""));
            return new Response(204, "text/plain; charset=utf-8", "");
        }

        /// <summary>The page, with its configuration filled in.</summary>
        public string BuildPage()
        {
            var config = new PageConfig
            {
                publishableKey = _publishableKey,
                frontendApi = _frontendApi,
                template = _template,
                state = State,
                signOutFirst = SignOutFirst,
                refreshIntervalMs = _refreshIntervalMs,
            };
            // Escaping "<", ">" and "&" keeps the JSON from closing the <script> element it is placed in.
            var json = JsonUtility.ToJson(config)
                .Replace("<", "\\u003c").Replace(">", "\\u003e").Replace("&", "\\u0026");
            // Every copy of the placeholder is replaced; a template without it gets no
            // configuration.
            return _pageTemplate.Replace("__TELLATIA_CONFIG__", json);
        }

        static string Clip(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(Math.Min(s.Length, max));
            foreach (var ch in s)
            {
                // The max is counted in UTF-16 chars, so a surrogate pair may be split at the cut.
                if (sb.Length >= max) break;
                // Control characters, CR and LF among them, become spaces so a posted detail can't
                // break lines in whatever shows it.
                sb.Append(char.IsControl(ch) ? ' ' : ch);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A request's start line, headers and body - the subset this one listener answers, read without
        /// an HTTP library.
        ///
        /// The request line and every header are CRLF-terminated, and the body is exactly Content-Length
        /// bytes; nothing here handles chunked request bodies, which the page never sends.
        /// </summary>
        public static Request ReadRequest(Stream stream)
        {
            var head = new MemoryStream();
            // The state goes 0 to 4 across CR LF CR LF; a stray CR falls back to 1, not 0, so
            // "\r\r\n\r\n" still ends the head.
            var state = 0;                       // bytes of CR LF CR LF matched so far
            while (state < 4)
            {
                var b = stream.ReadByte();
                if (b < 0) return null;
                head.WriteByte((byte)b);
                // Checked after every byte, so a head that never ends is cut off at 8 KiB plus one
                // byte.
                if (head.Length > MaxHeaderBytes) return null;          // a bound in bytes, not UTF-8 chars
                state = (b == '\r' && (state == 0 || state == 2)) || (b == '\n' && (state == 1 || state == 3))
                    ? state + 1 : (b == '\r' ? 1 : 0);
            }

            // Header bytes are read as ASCII, so any byte above 127 turns into '?'.
            var request = ParseHead(Encoding.ASCII.GetString(head.ToArray()));
            if (request == null) return null;

            var length = request.Header("Content-Length");
            // With no Content-Length the body is left as "", which then fails to parse as a post.
            if (length.Length == 0) return request;
            // NumberStyles.None takes digits only, so signs, spaces and hex are refused and count
            // can never be negative.
            if (!int.TryParse(length, NumberStyles.None, CultureInfo.InvariantCulture, out var count)
                || count > MaxBodyBytes)
                return null;

            var body = new byte[count];
            int got = 0;
            while (got < count)
            {
                // Read can return fewer bytes than asked for, so it loops until the whole declared
                // body has arrived.
                var n = stream.Read(body, got, count - got);
                if (n <= 0) return null;
                got += n;
            }
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }

        public static Request ParseHead(string head)
        {
            var lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            var start = lines[0].Split(' ');
            // The start line has to be exactly three space-separated parts, ending with an
            // HTTP/1.x version.
            if (start.Length != 3 || !start[2].StartsWith("HTTP/1.", StringComparison.Ordinal)) return null;
            var request = new Request { Method = start[0], Path = start[1] };
            for (var i = 1; i < lines.Length; i++)
            {
                if (lines[i].Length == 0) continue;         // the CRLFCRLF terminator leaves empty last entries
                var sep = lines[i].IndexOf(':');
                // A header line with no name before the colon, or with no colon at all, rejects
                // the whole request.
                if (sep <= 0) return null;
                // When a header name repeats, the later value overwrites the earlier one.
                request.Headers[lines[i].Substring(0, sep).Trim()] = lines[i].Substring(sep + 1).Trim();
            }
            return request;
        }

        static string Reason(int status)
        {
            switch (status)
            {
                case 200: return "OK";
                case 204: return "No Content";
                case 400: return "Bad Request";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 405: return "Method Not Allowed";
                case 409: return "Conflict";
                case 415: return "Unsupported Media Type";
                case 421: return "Misdirected Request";
                default: return "Error";
            }
        }

        public sealed class Request
        {
            public string Method = "";
            public string Path = "";
            public string Body = "";
            /// <summary>
            /// Header names are matched without regard to case, as HTTP requires.
            /// </summary>
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Header(string name) => Headers.TryGetValue(name, out var v) ? v : "";
        }

        public readonly struct Response
        {
            public readonly int Status;
            public readonly string ContentType;
            public readonly string Body;
            public Response(int status, string contentType = "text/plain; charset=utf-8", string body = "")
            {
                Status = status;
                ContentType = contentType;
                Body = body;
            }
        }

        [Serializable]
        sealed class TokenPost
        {
            public string state = "";
            public string token = "";
        }

        [Serializable]
        sealed class ErrorPost
        {
            public string state = "";
            public string code = "";
            public string detail = "";
        }

        [Serializable]
        sealed class PageConfig
        {
            public string publishableKey;
            public string frontendApi;
            public string template;
            public string state;
            public bool signOutFirst;
            public int refreshIntervalMs;
        }
    }
}
