// Stand-in of Twitter's REST API 1.1 on 127.0.0.1, for the three requests that the web part sends:
// search/tweets.json, lists/statuses.json and application/rate_limit_status.json. It answers from its data file
// (tweets.json, read anew on each request), checks each request's OAuth 1.0a signature and credentials, and counts
// each resource family's requests in a 15-minute window.
// Start: mono TwitterApi.exe <port> [data file]; the tests start it in-process.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace TwitterApi
{
    public class TwitterApiServer
    {
        private static readonly TimeSpan Window = TimeSpan.FromMinutes(15);
        private static readonly Dictionary<string, int> DefaultLimits = new Dictionary<string, int> { { "search", 180 }, { "lists", 900 } };
        private static readonly Dictionary<string, string> Resources = new Dictionary<string, string> { { "search", "/search/tweets" }, { "lists", "/lists/statuses" } };
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;
        private readonly Dictionary<string, int> used = new Dictionary<string, int>();
        private readonly Dictionary<string, DateTime> windowEnds = new Dictionary<string, DateTime>();

        /// <summary>The path and query of each request, in order.</summary>
        public readonly List<string> Requests = new List<string>();

        public TwitterApiServer(int port, string dataFile)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            this.dataFile = dataFile;
        }

        public static void Main(string[] args)
        {
            new TwitterApiServer(int.Parse(args[0]), args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tweets.json")).Start();
            Console.WriteLine("Twitter API stand-in on http://127.0.0.1:" + args[0] + "/1.1/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                try
                {
                    Answer(context);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    context.Response.Abort();
                }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            lock (Requests) Requests.Add(request.Url.PathAndQuery);
            JavaScriptSerializer json = new JavaScriptSerializer();
            Dictionary<string, object> data = (Dictionary<string, object>)json.DeserializeObject(File.ReadAllText(dataFile));
            Dictionary<string, string> query = request.QueryString.AllKeys.ToDictionary(key => key, key => request.QueryString[key]);
            string path = request.Url.AbsolutePath;
            string family = path.EndsWith("/search/tweets.json") ? "search" : path.EndsWith("/lists/statuses.json") ? "lists" : null;
            int status = 200;
            object answer;
            if (!Authorized(request, query, (Dictionary<string, object>)data["credentials"]))
            {
                status = 401;
                answer = Error(32, "Could not authenticate you.");
            }
            else if (family != null && RemainingOf(family, data) <= 0)
            {
                // A spent limit gives status 420 here, unlike API 1.1, which answers 429 Too Many
                // Requests with the same error code 88.
                status = 420;
                context.Response.StatusDescription = "Enhance Your Calm";
                context.Response.AddHeader("Retry-After", ((int)Math.Ceiling((windowEnds[family] - DateTime.UtcNow).TotalSeconds)).ToString());
                answer = Error(88, "Rate limit exceeded");
            }
            else if (family == "search")
            {
                used[family]++;
                // The q value is matched as one case-insensitive substring of the tweet text,
                // unlike Twitter's search, which splits the query into words and operators.
                answer = new Dictionary<string, object> { { "statuses", Newest(data, tweet => ((string)tweet["text"]).IndexOf(query["q"], StringComparison.OrdinalIgnoreCase) >= 0, query) } };
            }
            else if (family == "lists")
            {
                used[family]++;
                Dictionary<string, object> list = ((object[])data["lists"]).Cast<Dictionary<string, object>>()
                    .FirstOrDefault(l => (string)l["owner"] == query["owner_screen_name"] && (string)l["slug"] == query["slug"]);
                if (list == null)
                {
                    status = 404;
                    answer = Error(34, "Sorry, that page does not exist.");
                }
                else answer = Newest(data, tweet => ((object[])list["members"]).Contains(tweet["user"]), query);
            }
            else if (path.EndsWith("/application/rate_limit_status.json"))
            {
                // This request neither counts against a limit nor is refused when none is left,
                // unlike Twitter, which limits rate_limit_status itself per 15-minute window.
                answer = new Dictionary<string, object>
                {
                    { "resources", query["resources"].Split(',').Where(Resources.ContainsKey).ToDictionary(f => f, f => new Dictionary<string, object>
                        {
                            { Resources[f], new Dictionary<string, object> { { "limit", LimitOf(f, data) }, { "remaining", RemainingOf(f, data) }, { "reset", (long)(windowEnds[f] - new DateTime(1970, 1, 1)).TotalSeconds } } }
                        }) }
                };
            }
            else
            {
                status = 404;
                answer = Error(34, "Sorry, that page does not exist.");
            }
            byte[] body = Encoding.UTF8.GetBytes(json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static Dictionary<string, object> Error(int code, string message)
        {
            return new Dictionary<string, object> { { "errors", new[] { new Dictionary<string, object> { { "code", code }, { "message", message } } } } };
        }

        // Checks the consumer key and access token against the data file and the HMAC-SHA1 signature against their secrets.
        private static bool Authorized(HttpListenerRequest request, Dictionary<string, string> query, Dictionary<string, object> credentials)
        {
            string header = request.Headers["Authorization"] ?? "";
            // Only the keys and the signature are checked here, unlike Twitter, which also refuses
            // a request whose oauth_timestamp is too far from its clock.
            if (!header.StartsWith("OAuth ")) return false;
            Dictionary<string, string> oauth = header.Substring(6).Split(',').Select(p => p.Trim().Split(new[] { '=' }, 2))
                .ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1].Trim('"')));
            string signature, consumerKey, token;
            if (!oauth.TryGetValue("oauth_signature", out signature) || !oauth.TryGetValue("oauth_consumer_key", out consumerKey) || !oauth.TryGetValue("oauth_token", out token)
                || consumerKey != (string)credentials["consumer_key"] || token != (string)credentials["access_token"]) return false;
            oauth.Remove("oauth_signature");
            IEnumerable<string[]> parameters = oauth.Concat(query).Select(p => new[] { Uri.EscapeDataString(p.Key), Uri.EscapeDataString(p.Value) });
            string normalized = string.Join("&", parameters.OrderBy(p => p[0], StringComparer.Ordinal).ThenBy(p => p[1], StringComparer.Ordinal).Select(p => p[0] + "=" + p[1]));
            string signatureBase = request.HttpMethod + "&" + Uri.EscapeDataString(request.Url.GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(normalized);
            string key = Uri.EscapeDataString((string)credentials["consumer_secret"]) + "&" + Uri.EscapeDataString((string)credentials["access_token_secret"]);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))) == signature;
        }

        private static int LimitOf(string family, Dictionary<string, object> data)
        {
            object limits, limit;
            if (data.TryGetValue("limits", out limits) && ((Dictionary<string, object>)limits).TryGetValue(family, out limit)) return Convert.ToInt32(limit);
            return DefaultLimits[family];
        }

        // The requests left in the family's current window; a new window starts when the last one has ended.
        private int RemainingOf(string family, Dictionary<string, object> data)
        {
            DateTime end;
            if (!windowEnds.TryGetValue(family, out end) || end <= DateTime.UtcNow)
            {
                windowEnds[family] = DateTime.UtcNow + Window;
                used[family] = 0;
            }
            return LimitOf(family, data) - used[family];
        }

        // The newest tweets that match, at most the query's count, as Twitter writes them.
        private static object[] Newest(Dictionary<string, object> data, Func<Dictionary<string, object>, bool> match, Dictionary<string, string> query)
        {
            Dictionary<string, Dictionary<string, object>> users = ((object[])data["users"]).Cast<Dictionary<string, object>>().ToDictionary(u => (string)u["screen_name"]);
            return ((object[])data["tweets"]).Cast<Dictionary<string, object>>().Where(match)
                .OrderByDescending(tweet => TimeOf(tweet))
                .Take(int.Parse(query["count"]))
                .Select(tweet => (object)new Dictionary<string, object>
                {
                    { "id_str", tweet["id"] },
                    { "text", tweet["text"] },
                    { "created_at", TimeOf(tweet).ToString("ddd MMM dd HH:mm:ss +0000 yyyy", CultureInfo.InvariantCulture) },
                    { "user", users[(string)tweet["user"]] },
                    { "entities", EntitiesOf((string)tweet["text"], tweet.ContainsKey("media") ? (string)tweet["media"] : null) }
                }).ToArray();
        }

        private static DateTime TimeOf(Dictionary<string, object> tweet)
        {
            return DateTime.Parse((string)tweet["created_at"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
        }

        // Hashtags, mentions, links and media in the text, each list in text order; with a media URL, the text's last
        // link is the picture's.
        private static Dictionary<string, object> EntitiesOf(string text, string media)
        {
            List<Match> links = Regex.Matches(text, @"https?://\S+(?<![.,;:!?)])").Cast<Match>().ToList();
            Match mediaLink = media != null ? links.LastOrDefault() : null;
            Dictionary<string, object> entities = new Dictionary<string, object>
            {
                { "hashtags", Regex.Matches(text, @"(?<![\w/])#(\w+)").Cast<Match>().Select(m => EntityOf(m, "text", m.Groups[1].Value)).ToArray() },
                { "user_mentions", Regex.Matches(text, @"(?<![\w/])@(\w+)").Cast<Match>().Select(m => EntityOf(m, "screen_name", m.Groups[1].Value)).ToArray() },
                { "urls", links.Where(m => m != mediaLink).Select(m => EntityOf(m, "url", m.Value, "expanded_url", m.Value, "display_url", DisplayOf(m.Value))).ToArray() }
            };
            if (mediaLink != null) entities["media"] = new[] { EntityOf(mediaLink, "url", mediaLink.Value, "media_url_https", media, "display_url", DisplayOf(mediaLink.Value)) };
            return entities;
        }

        private static Dictionary<string, object> EntityOf(Match match, params string[] nameValuePairs)
        {
            Dictionary<string, object> entity = new Dictionary<string, object> { { "indices", new[] { match.Index, match.Index + match.Length } } };
            for (int i = 0; i < nameValuePairs.Length; i += 2) entity[nameValuePairs[i]] = nameValuePairs[i + 1];
            return entity;
        }

        private static string DisplayOf(string url)
        {
            return Regex.Replace(url, "^https?://", "");
        }
    }
}
