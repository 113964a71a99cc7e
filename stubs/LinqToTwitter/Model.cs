// Working replacement of LinqToTwitter's query and answer types. Every type under Status is public, with a
// parameterless constructor and settable members, so that XmlSerializer can round-trip it.
using System;
using System.Collections.Generic;

namespace LinqToTwitter
{
    public enum SearchType { Search }

    public enum ResultType { Recent }

    public enum ListType { Statuses }

    public enum HelpType { RateLimits }

    public class Search
    {
        public SearchType Type { get; set; }

        public string Query { get; set; }

        public bool IncludeEntities { get; set; }

        public int Count { get; set; }

        public ResultType ResultType { get; set; }

        public List<Status> Statuses { get; set; }
    }

    public class List
    {
        public ListType Type { get; set; }

        public int Count { get; set; }

        public bool IncludeEntities { get; set; }

        public string OwnerScreenName { get; set; }

        public string Slug { get; set; }

        public List<Status> Statuses { get; set; }
    }

    public class Help
    {
        public HelpType Type { get; set; }

        public string Resources { get; set; }

        /// <summary>The rate limits by category, such as "search" or "lists".</summary>
        public Dictionary<string, List<RateLimits>> RateLimits { get; set; }
    }

    public class RateLimits
    {
        public string Resource { get; set; }

        public int Remaining { get; set; }

        /// <summary>The end of the rate limit window in seconds since 1970-01-01 UTC.</summary>
        public long Reset { get; set; }

        public int Limit { get; set; }
    }

    public class Status
    {
        public string StatusID { get; set; }

        public string Source { get; set; }

        public string Text { get; set; }

        /// <summary>The time of the tweet in UTC.</summary>
        public DateTime CreatedAt { get; set; }

        public User User { get; set; }

        public bool IncludeContributorDetails { get; set; }

        public Entities Entities { get; set; }
    }

    public class User
    {
        public string Name { get; set; }

        public string ProfileImageUrl { get; set; }

        public string ProfileImageUrlHttps { get; set; }

        public UserIdentifier Identifier { get; set; }
    }

    public class UserIdentifier
    {
        public string ScreenName { get; set; }
    }

    public class Entities
    {
        public List<HashTagEntity> HashTagEntities { get; set; } = new List<HashTagEntity>();

        public List<UrlEntity> UrlEntities { get; set; } = new List<UrlEntity>();

        public List<MediaEntity> MediaEntities { get; set; } = new List<MediaEntity>();

        public List<UserMentionEntity> UserMentionEntities { get; set; } = new List<UserMentionEntity>();
    }

    /// <summary>A part of a tweet's text, from Start up to End, End excluded.</summary>
    public class Entity
    {
        public int Start { get; set; }

        public int End { get; set; }
    }

    public class HashTagEntity : Entity
    {
        public string Tag { get; set; }
    }

    public class UrlEntity : Entity
    {
        public string Url { get; set; }

        public string DisplayUrl { get; set; }
    }

    public class MediaEntity : Entity
    {
        public string MediaUrlHttps { get; set; }

        public string DisplayUrl { get; set; }
    }

    public class UserMentionEntity : Entity
    {
        public string ScreenName { get; set; }
    }
}
