/*
 * Drives the example page through the shared Site fixture and checks the web part's HTML for
 * searches, lists, links, caching, rate figures, errors, options, query overrides, postbacks, and
 * the disabled and plain page. All tests in the class share one Site. A test that changes the
 * server's data, or stops the server, restores it through WithData or in a finally block. Searches
 * counts the requests the server recorded for a query, which tells a cached answer from a fresh
 * call.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace IxtaTo.Tests
{
    // Each test asks the example page for the web part in tile mode (wp=1): OnPreRender, with the licence check, does
    // not run under Mono, so only a tile shows tweets, under the evaluation banner. Each uses a search of its own,
    // because the web part's cache outlives a request.
    public class WebPartTests : IClassFixture<Site>
    {
        private readonly Site site;

        public WebPartTests(Site site)
        {
            this.site = site;
        }

        private int Searches(string query)
        {
            // The trailing "&" ends the match at the query, so "farm" counts q=farm& but not
            // q=farmers&.
            return site.StandIn.Requests.Count(r => r.Contains("/search/tweets.json?q=" + query + "&"));
        }

        private static void AssertInOrder(string html, params string[] parts)
        {
            // Each search starts just past the previous match, so the parts must appear in order
            // without overlapping. For example, "ab" then "b" fails in "ab".
            int at = 0;
            foreach (string part in parts)
            {
                int found = html.IndexOf(part, at);
                Assert.True(found >= 0, "Missing, or out of order: " + part);
                at = found + part.Length;
            }
        }

        [Fact]
        public void Search_ShowsTheMatchingTweetsNewestFirst()
        {
            // %23dotnet is #dotnet, URL-encoded.
            string html = site.Page("wp=1&h=400&search=%23dotnet");

            AssertInOrder(html,
                "Evaluation Version",
                "href='https://twitter.com/alice' target=_blank><img src='/_layouts/images/IxtaTo/twitter.png'",
                "href='https://twitter.com/intent/user?screen_name=alice' target=_blank>alice</a>",
                "Shipping the new build today", ">#dotnet</a>", ">t.co/build42</a>", ">@bob</a>",
                "href='https://twitter.com/intent/tweet?in_reply_to=1001'",
                "href='https://twitter.com/intent/retweet?tweet_id=1001'",
                "href='https://twitter.com/intent/favorite?tweet_id=1001'",
                "Anyone tried the new", "Slides from the");
            // Four &nbsp; separate the Like link from the age. The pattern accepts any count of
            // minutes, hours or days.
            Assert.Matches(@"tweet_id=1001' target=_blank title='Like'>.*?</a>(&nbsp;){4}\d+ (minute|hour|day)s? ago</div>", html);
            Assert.DoesNotContain("Lunch break", html);
            // Without "tiles" in the page, the #sharepoint tweet was filtered out.
            Assert.DoesNotContain("tiles", html);
        }

        [Fact]
        public void List_ShowsTheMembersTweets_AndAnUnknownListTheErrorText()
        {
            // %40alice%2Fsharepoint-team decodes to @alice/sharepoint-team.
            string html = site.Page("wp=1&h=400&search=%40alice%2Fsharepoint-team");

            AssertInOrder(html, ">bob</a>", "tiles, details at", ">carol</a>", "Our farm moved", ">bob</a>", "Anyone tried");
            Assert.DoesNotContain("Shipping the new build", html);
            Assert.DoesNotContain("Lunch break", html);
            Assert.Contains("Couldn't reach Twitter.com", site.Page("wp=1&h=400&search=%40alice%2Fnobody"));
        }

        [Fact]
        public void Entities_BecomeLinksInTextOrder_AndPicturesImagesOnlyWhenShownAndAnImage()
        {
            // Each link replaces its text in order: hashtag, URL, mention, then media. The media
            // link wraps an img because pictures are shown by default and the address is an image.
            Assert.Contains("<br/>New <a class=\"AETWAnchor\" href='https://twitter.com/search?q=%23sharepoint'  target=_blank >#sharepoint</a> tiles, details at "
                + "<a class=\"AETWAnchor\" href='https://t.co/tiles1'  target=_blank >t.co/tiles1</a> via "
                + "<a class=\"AETWAnchor\" href='https://twitter.com/intent/user?screen_name=carol'  target=_blank >@carol</a> "
                + "<a class=\"AETWAnchor\" href='/_layouts/images/IxtaTo/twitter.png'  target=_blank ><br><img class=AETWimage src='/_layouts/images/IxtaTo/twitter.png' border=0 width=100% vspace=5 /></a> <br>",
                site.Page("wp=1&h=400&search=tiles"));

            // With pictures off, the media link keeps its t.co/pic1 text and has no img.
            string hidden = site.Page("wp=1&h=400&search=tiles&ShowPictures=false");
            Assert.Contains("href='/_layouts/images/IxtaTo/twitter.png'  target=_blank >t.co/pic1</a>", hidden);
            Assert.DoesNotContain("AETWimage", hidden);

            site.WithData("\"media\": \"/_layouts/images/IxtaTo/twitter.png\"", "\"media\": \"https://video.example/tiles.mp4\"", () =>
            {
                // CacheDuration=0 makes the part ask again instead of answering from the "tiles"
                // result cached above, so the changed media address is used.
                string video = site.Page("wp=1&h=400&search=tiles&CacheDuration=0");
                Assert.Contains("href='https://video.example/tiles.mp4'  target=_blank >t.co/pic1</a>", video);
                Assert.DoesNotContain("AETWimage", video);
            });
        }

        [Fact]
        public void Cache_AnswersWithinTheCacheTime_AndCacheDurationZeroAsksEveryTime()
        {
            // The first call fills the cache, and the second, within 5 minutes, is answered from
            // it, so only one search reaches the server.
            site.Page("wp=1&h=400&search=farm&CacheDuration=5");
            Assert.Contains("Our farm moved", site.Page("wp=1&h=400&search=farm&CacheDuration=5"));
            Assert.Equal(1, Searches("farm"));

            // A different term avoids the cached "farm" result. With a zero duration, both
            // requests search.
            site.Page("wp=1&h=400&search=weekend&CacheDuration=0");
            Assert.Contains("Our farm moved", site.Page("wp=1&h=400&search=weekend&CacheDuration=0"));
            Assert.Equal(2, Searches("weekend"));
        }

        [Fact]
        public void Cache_Automatic_WorksTheCacheTimeOutFromTheRemainingRequests()
        {
            // Lowers the search limit to 3, and the restart is needed for the server to read the
            // new limit and open a fresh window.
            site.WithData("\"search\": 180", "\"search\": 3", () =>
            {
                site.RestartStandIn();
                // 2 requests left in a window that ends in 14 whole minutes: 14 / 2
                string html = site.Page("wp=1&h=400&search=moved&edit=1&CacheDuration=-1");
                Assert.Contains("2 remaining Twitter requests until", html);
                Assert.Contains("Calculated cache time: 7 minutes", html);
            });
        }

        [Fact]
        public void EditorPart_ShowsTheRateFiguresAfterAQuery_AndNoneAfterAFailedOne()
        {
            string html = site.Page("wp=1&h=400&search=build&edit=1");
            Assert.Matches(@"Version 2\.0\.21</span><br>Updated [^<]+:<br>\d+ remaining Twitter requests until<br>[^<]+\.<br>Calculated cache time: \d+ minutes?\s*</div>", html);

            // CacheDuration=0 forces a call although "build" was cached by the line above. The
            // wrong key makes that call fail.
            string failed = site.Page("wp=1&h=400&search=build&edit=1&CacheDuration=0&ConsumerKey=wrong");
            Assert.Contains("Version 2.0.21", failed);
            Assert.DoesNotContain("remaining Twitter requests", failed);
            Assert.DoesNotContain("Calculated cache time", failed);
        }

        [Fact]
        public void Errors_ShowTheWebPartsMessages()
        {
            Assert.Contains("Twitter.com returned: Unauthorized.", site.Page("wp=1&h=400&search=code&ConsumerKey=wrong"));

            // A limit of 0 leaves no search requests in the window.
            site.WithData("\"search\": 180", "\"search\": 0", () => Assert.Contains("The Twitter call rate limit is reached.", site.Page("wp=1&h=400&search=code")));

            // With nothing listening on the port, the connection is refused.
            site.StandIn.Stop();
            try
            {
                Assert.Contains("Couldn't reach Twitter.com", site.Page("wp=1&h=400&search=code"));

                // This listener accepts connections into its backlog but never answers, so the
                // request waits until the timeout option cuts it off.
                TcpListener silent = new TcpListener(IPAddress.Loopback, site.Port);
                silent.Start();
                try
                {
                    Assert.Contains("Twitter.com doesn't respond within 1 seconds.", site.Page("wp=1&h=400&search=code&Options=timeout=1"));
                }
                finally
                {
                    silent.Stop();
                }
            }
            finally
            {
                // Restarting in finally keeps a server running for the remaining tests, whatever
                // happens above.
                site.RestartStandIn();
            }

            // "+" encodes the spaces in the search.
            Assert.Contains("<br>No Tweets found!", site.Page("wp=1&h=400&search=nothing+like+it"));
        }

        [Fact]
        public void Options_ChangeTheHtml()
        {
            // Options are name=value pairs separated by "|".
            string html = site.Page("wp=1&h=400&search=analyzers&Options=avatarwidth=32|userlink=0|avatar=float|css=.AETWtext{color:red}");
            Assert.Contains("<style>.AETWtext{color:red}</style>", html);
            Assert.Contains("<td valign=top width=100% style=", html);
            Assert.Contains("align='left' heigth=32 width=32 >", html);
            Assert.DoesNotContain("<td class=AETWtext", html);
            Assert.Contains("href='https://twitter.com/bob' target=_blank>bob</a>", html);

            // The lower-case "options" name works too. %26 arrives as "&" and is written back as
            // &amp;.
            Assert.Contains("<br>Nothing &amp; more", site.Page("wp=1&h=400&search=nothing+at+all&options=notweets=Nothing+%26+more"));

            // the query's options, which any visitor sets, choose neither the script nor the address that the signed requests go to
            string fromQuery = site.Page("wp=1&h=400&search=DotNet+meetup&options=jquery=https://code.jquery.com/jquery.min.js|searchurl=http://127.0.0.1:" + Site.FreePort() + "/");
            Assert.DoesNotContain("<script src=\"https://code.jquery.com", fromQuery);
            // FreePort names a port with no listener, so tweets shown here mean the query's
            // searchurl was not used.
            Assert.Contains("Slides from the", fromQuery);
        }

        [Fact]
        public void Query_OverridesFontColorNumberOfTweetsAndCss()
        {
            // nbrtweets=1 keeps only the newest match.
            string html = site.Page("wp=1&h=400&search=%23dotnet&nbrtweets=1&fontcolor=red&css=font-weight:bold");
            Assert.Contains("<td class=AETWtext style='color:red;font-size:12px;font-weight:bold'>", html);
            Assert.Contains("Shipping the new build", html);
            Assert.DoesNotContain("Anyone tried", html);

            // aetrace=1 traces its own request only
            Assert.Contains("RENDER</ul>", site.Page("wp=1&h=400&search=analyzers&aetrace=1"));
            // The same search without aetrace writes no trace, so the earlier trace did not carry
            // over.
            Assert.DoesNotContain("RENDER</ul>", site.Page("wp=1&h=400&search=analyzers"));
        }

        private void WithNewTweet(string text, Action test)
        {
            // Puts a tweet with id 1007 by dave at the front of the data, created one minute ago
            // in UTC, for the length of the test.
            site.WithData("\"tweets\": [", "\"tweets\": [ { \"id\": \"1007\", \"user\": \"dave\", \"text\": \"" + text + "\", \"created_at\": \""
                + DateTime.UtcNow.AddMinutes(-1).ToString("yyyy-MM-ddTHH:mm:ssZ") + "\" },", test);
        }

        [Fact]
        public void Refresh_TheTimersTickAsksTwitterAnew()
        {
            const string query = "wp=1&h=400&search=slides&CacheDuration=0";
            // The first GET supplies the hidden fields that the postback sends back.
            string page = site.Page(query);
            int searches = Searches("slides");
            WithNewTweet("More slides tomorrow", () =>
            {
                AssertInOrder(site.PostBack(query, page, "tw$tw_WelreTixTimer1"), "More slides tomorrow", "Slides from the");
                // the tick asks Twitter, then the render writes the tweets
                Assert.Equal(searches + 2, Searches("slides"));
            });
        }

        [Fact]
        public void Replay_APostbackMarksTheNewTweets_AndShowsTheLastUpdatesOlderTweetsWithTheirOwnTime()
        {
            const string query = "wp=1&h=400&search=%23dotnet&NbrItems=2&CacheDuration=0";
            string page = null;
            site.WithData("analyzers?", "analyzers for List<T>?", () => page = site.Page(query));
            // Group 2 captures the age text of the older tweet as first rendered.
            string age = Regex.Match(page, @"Anyone tried the new.*?(&nbsp;){4}([^<]+)</div>").Groups[2].Value;
            WithNewTweet("News on #dotnet today", () =>
            {
                // An empty event target makes a plain postback with no control event.
                string html = site.PostBack(query, page, "");
                // With NbrItems=2, the new tweet comes first and is marked, followed by the two
                // tweets from the last update.
                AssertInOrder(html, "News on ", "1 new tweet", "Shipping the new build", "Anyone tried the new");
                // The "List<T>" text existed only in the first page's data. Finding it here,
                // escaped, shows that the older tweets come from the page's own fields.
                Assert.Contains(" analyzers for List&lt;T&gt;? ", html);
                // The age is unchanged, so the older tweet keeps its first-rendered time.
                Assert.Matches(@"Anyone tried the new.*?(&nbsp;){4}" + age + "</div>", html);
            });
        }

        [Fact]
        public void PostBack_AnsweredFromTheCache_GivesTheEditorTheRateFiguresOfTheHiddenFields()
        {
            // The term "today" is used nowhere else, so the count below covers only these two
            // requests.
            const string query = "wp=1&h=400&search=today&edit=1&CacheDuration=5";
            string page = site.Page(query);
            string html = site.PostBack(query, page, "");
            // The postback is answered from the cache, so only the first GET searched. The editor
            // still shows rate figures.
            Assert.Equal(1, Searches("today"));
            Assert.Matches(@"Updated [^<]+:<br>\d+ remaining Twitter requests until", html);
        }

        [Fact]
        public void Disabled_WritesNothing_AndSpfxAddsTheFrameResizeScript()
        {
            // AEdisabled=1 turns the part off, so none of its script is written.
            string off = site.Page("wp=1&h=400&search=Slides&AEdisabled=1");
            Assert.DoesNotContain("AETwittAnimate", off);
            // the web part's place, between the ScriptManager's last script and the page's last script, stays empty
            Assert.Matches(@"ScriptResource\.axd[^""]*"" type=""text/javascript""></script>\s*<script type=""text/javascript"">//<!\[CDATA\[\s*Sys\.Application\.initialize", off);

            // ifr=7 names the parent frame AEIF_7, whose height the page sets to its own scroll
            // height.
            Assert.Contains("window.parent.document.getElementById('AEIF_7').height=document.getElementById('tw').scrollHeight", site.Page("wp=1&search=Slides&ifr=7"));
        }

        [Fact]
        public void PlainPage_ShowsNoTweetsWithoutALicence()
        {
            // Without wp=1 the page shows the part as it is, which writes no container and sends
            // no search.
            string html = site.Page("TwitterWhat=meetup");
            Assert.DoesNotContain("AETWContainer", html);
            Assert.Equal(0, Searches("meetup"));
        }
    }
}
