// Working replacement of LinqToTwitter's single-user authorization: signs each request with OAuth 1.0a (HMAC-SHA1).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LinqToTwitter
{
    public interface ITwitterAuthorizer
    {
        void Authorize();

        /// <summary>The Authorization header of a request to <paramref name="url"/> with the given query parameters.</summary>
        string GetAuthorizationHeader(string method, string url, IEnumerable<KeyValuePair<string, string>> parameters);
    }

    public class InMemoryCredentials
    {
        public string ConsumerKey { get; set; }

        public string ConsumerSecret { get; set; }

        /// <summary>The access token.</summary>
        public string OAuthToken { get; set; }

        /// <summary>The access token's secret.</summary>
        public string AccessToken { get; set; }
    }

    public class SingleUserAuthorizer : ITwitterAuthorizer
    {
        public InMemoryCredentials Credentials { get; set; }

        /// <summary>Checks that all four credentials are present.</summary>
        public void Authorize()
        {
            if (Credentials == null || new[] { Credentials.ConsumerKey, Credentials.ConsumerSecret, Credentials.OAuthToken, Credentials.AccessToken }.Any(string.IsNullOrEmpty))
                throw new InvalidOperationException("SingleUserAuthorizer needs ConsumerKey, ConsumerSecret, OAuthToken and AccessToken.");
        }

        public string GetAuthorizationHeader(string method, string url, IEnumerable<KeyValuePair<string, string>> parameters)
        {
            Dictionary<string, string> oauth = new Dictionary<string, string>
            {
                { "oauth_consumer_key", Credentials.ConsumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "oauth_token", Credentials.OAuthToken },
                { "oauth_version", "1.0" }
            };
            string normalized = string.Join("&", oauth.Concat(parameters)
                .Select(p => new KeyValuePair<string, string>(Uri.EscapeDataString(p.Key), Uri.EscapeDataString(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            string signatureBase = method + "&" + Uri.EscapeDataString(new Uri(url).GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(normalized);
            string key = Uri.EscapeDataString(Credentials.ConsumerSecret) + "&" + Uri.EscapeDataString(Credentials.AccessToken);
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(key)))
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            return "OAuth " + string.Join(", ", oauth.Select(p => Uri.EscapeDataString(p.Key) + "=\"" + Uri.EscapeDataString(p.Value) + "\""));
        }
    }
}
