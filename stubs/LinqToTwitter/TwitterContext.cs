// Working replacement of LinqToTwitter's TwitterContext: sends each query as a signed GET request to Twitter's
// REST API 1.1 and maps the JSON answer to Search, List and Help.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;

namespace LinqToTwitter
{
    public class TwitterContext
    {
        private readonly ITwitterAuthorizer authorizer;

        public TwitterContext(ITwitterAuthorizer authorizer)
        {
            this.authorizer = authorizer;
            BaseUrl = ConfigurationManager.AppSettings["LinqToTwitter_BaseUrl"] ?? "https://api.twitter.com/1.1/";
            SearchUrl = BaseUrl + "search/";
        }

        /// <summary>The request timeout in seconds; 0 keeps HttpWebRequest's own.</summary>
        public int Timeout { get; set; }

        /// <summary>The read and write timeout in seconds; 0 keeps HttpWebRequest's own.</summary>
        public int ReadWriteTimeout { get; set; }

        public string BaseUrl { get; set; }

        public string SearchUrl { get; set; }

        /// <summary>The Retry-After header of the last answer in seconds, 0 without one.</summary>
        public int RetryAfter { get; private set; }

        public IQueryable<Search> Search { get { return new TwitterQuery<Search>(new TwitterQueryProvider<Search>(this), null); } }

        public IQueryable<List> List { get { return new TwitterQuery<List>(new TwitterQueryProvider<List>(this), null); } }

        public IQueryable<Help> Help { get { return new TwitterQuery<Help>(new TwitterQueryProvider<Help>(this), null); } }

        // Asks Twitter for what the query's conditions name and fills the query's answer in.
        internal void Load(object query)
        {
            Search search = query as Search;
            if (search != null)
                search.Statuses = Statuses(((Dictionary<string, object>)Get(SearchUrl + "tweets.json", "q", search.Query, "count", search.Count, "result_type", search.ResultType, "include_entities", search.IncludeEntities))["statuses"]);
            List list = query as List;
            if (list != null)
                list.Statuses = Statuses(Get(BaseUrl + "lists/statuses.json", "owner_screen_name", list.OwnerScreenName, "slug", list.Slug, "count", list.Count, "include_entities", list.IncludeEntities));
            Help help = query as Help;
            if (help != null)
            {
                Dictionary<string, object> resources = (Dictionary<string, object>)((Dictionary<string, object>)Get(BaseUrl + "application/rate_limit_status.json", "resources", help.Resources))["resources"];
                help.RateLimits = resources.ToDictionary(category => category.Key, category => ((Dictionary<string, object>)category.Value).Select(resource =>
                {
                    Dictionary<string, object> limit = (Dictionary<string, object>)resource.Value;
                    return new RateLimits { Resource = resource.Key, Limit = Convert.ToInt32(limit["limit"]), Remaining = Convert.ToInt32(limit["remaining"]), Reset = Convert.ToInt64(limit["reset"]) };
                }).ToList());
            }
        }

        // Sends a signed GET request with the given name and value pairs; an error answer throws its WebException.
        private object Get(string url, params object[] nameValuePairs)
        {
            List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                object value = nameValuePairs[i + 1];
                parameters.Add(new KeyValuePair<string, string>((string)nameValuePairs[i], value as string ?? value.ToString().ToLowerInvariant()));
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url + "?" + string.Join("&", parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value))));
            if (Timeout > 0) request.Timeout = Timeout * 1000;
            if (ReadWriteTimeout > 0) request.ReadWriteTimeout = ReadWriteTimeout * 1000;
            request.Headers[HttpRequestHeader.Authorization] = authorizer.GetAuthorizationHeader("GET", url, parameters);
            // An error answer reaches the caller as the bare WebException in this stub, whereas
            // LinqToTwitter wraps such failures in its TwitterQueryException.
            try
            {
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    RetryAfter = RetryAfterOf(response);
                    return new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd());
                }
            }
            catch (WebException e)
            {
                if (e.Response != null)
                {
                    RetryAfter = RetryAfterOf(e.Response);
                    e.Response.Close();
                }
                throw;
            }
        }

        private static int RetryAfterOf(WebResponse response)
        {
            int seconds;
            int.TryParse(response.Headers["Retry-After"], out seconds);
            return seconds;
        }

        /// <summary>
        /// Only the ID, source, text, time, user and four entity kinds are read from each tweet in
        /// this stub, while LinqToTwitter's Status carries many more of Twitter's fields, such as
        /// retweet counts.
        /// </summary>
        private static List<Status> Statuses(object json)
        {
            return ((object[])json).Cast<Dictionary<string, object>>().Select(status =>
            {
                Dictionary<string, object> user = (Dictionary<string, object>)status["user"];
                Dictionary<string, object> entities = (Dictionary<string, object>)status["entities"];
                return new Status
                {
                    StatusID = (string)status["id_str"],
                    Source = TextOf(status, "source"),
                    Text = (string)status["text"],
                    CreatedAt = DateTimeOffset.ParseExact((string)status["created_at"], "ddd MMM dd HH:mm:ss zzz yyyy", CultureInfo.InvariantCulture).UtcDateTime,
                    User = new User
                    {
                        Name = TextOf(user, "name"),
                        ProfileImageUrl = TextOf(user, "profile_image_url"),
                        ProfileImageUrlHttps = TextOf(user, "profile_image_url_https"),
                        Identifier = new UserIdentifier { ScreenName = TextOf(user, "screen_name") }
                    },
                    Entities = new Entities
                    {
                        HashTagEntities = EntitiesOf(entities, "hashtags", e => new HashTagEntity { Tag = TextOf(e, "text") }),
                        UrlEntities = EntitiesOf(entities, "urls", e => new UrlEntity { Url = TextOf(e, "url"), DisplayUrl = TextOf(e, "display_url") }),
                        MediaEntities = EntitiesOf(entities, "media", e => new MediaEntity { MediaUrlHttps = TextOf(e, "media_url_https"), DisplayUrl = TextOf(e, "display_url") }),
                        UserMentionEntities = EntitiesOf(entities, "user_mentions", e => new UserMentionEntity { ScreenName = TextOf(e, "screen_name") })
                    }
                };
            }).ToList();
        }

        private static List<TEntity> EntitiesOf<TEntity>(Dictionary<string, object> entities, string key, Func<Dictionary<string, object>, TEntity> create) where TEntity : Entity
        {
            object items;
            if (!entities.TryGetValue(key, out items)) return new List<TEntity>();
            return ((object[])items).Cast<Dictionary<string, object>>().Select(item =>
            {
                TEntity entity = create(item);
                object[] indices = (object[])item["indices"];
                entity.Start = Convert.ToInt32(indices[0]);
                entity.End = Convert.ToInt32(indices[1]);
                return entity;
            }).ToList();
        }

        private static string TextOf(Dictionary<string, object> json, string key)
        {
            object value;
            return json.TryGetValue(key, out value) ? value as string : null;
        }
    }
}
