/*
 * Renders a SharePoint web part that shows recent tweets for a search string or for an owner's
 * list, and refreshes itself through an AJAX update panel driven by a timer. The page lifecycle
 * passes state forward: OnInit makes sure a ScriptManager exists, CreateChildControls reads
 * options and query-string overrides and builds the panel with its timer and hidden fields,
 * OnPreRender settles licensing and the final search string, and RenderContents or a timer tick
 * calls TwitterSearchAPI to produce the HTML. TwitterSearchAPI gets tweets from LinqToTwitter or
 * from the ASP.NET cache and turns each one into markup with ParseTweetEntities. It also writes
 * the tweets and rate-limit figures into hidden fields, so the next postback can mark new tweets
 * and replay older ones. Diagnostic text builds up in shared string fields and is written out only
 * when tracing is on.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using LinqToTwitter;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;

namespace IxtaTo
{
   //*****************************************************
   // WelreTix: Twitter web part class.
   //*****************************************************
   public class WelreTix : System.Web.UI.WebControls.WebParts.WebPart
   {
      //*************************************
      // Constructors and initialization
      //*************************************

      private const string DivIdPrefix = "AETwitterWPDiv_";
      /// <summary>
      /// Upper bound for the requested tweet count. CreateChildControls clamps both queryNbrItems
      /// and nbrItems to it, so nbrtweets=500 in the query string ends up asking Twitter for 200
      /// statuses.
      /// </summary>
      private const int MaxTweets = 200;

      //
      // Web part constructuor
      //

      public WelreTix()
      {
      }

      //************************
      // Web part properties
      //************************

      // Web part configureable property default values

      protected string _TwitterWhat = "";
      /// <summary>
      /// An empty credential property makes DoSingleUserAuth fall back to the matching AETW_
      /// appSettings entry, and after that to a placeholder string.
      /// </summary>
      protected string _ConsumerKey = "";
      protected string _ConsumerSecret = "";
      protected string _AccessToken = "";
      protected string _AccessTokenSecret = "";
      /// <summary>
      /// Copied into nbrItems in CreateChildControls. The special value 9999 turns tracing on in
      /// Timer1_Tick and leaves the query count at its default of 10.
      /// </summary>
      protected int _NbrItems = 5;
      /// <summary>
      /// Copied into twitterWidth. A value of -1 gives a 100% wide container and full-width
      /// pictures instead of a fixed pixel size.
      /// </summary>
      protected int _TwitterWidth = 300;
      protected bool _Avatars = true;
      protected bool _ScrollBar = true;
      protected bool _TimeStamp = true;
      protected bool _ReplyLink = true;
      protected bool _ReTweetLink = true;
      protected bool _FavoriteLink = true;
      protected bool _ShowPictures = true;
      protected bool _ShowNbrTweets = true;
      protected string _TweetBG = "fafafa";
      protected string _TweetFG = "444444";
      protected string _TextStyle = "line-height:12pt";
      protected string _Header = "";
      protected string _Footer = "";
      /// <summary>
      /// Given in seconds and multiplied by 1000 into UpdatePanelUpdateDuration. A refresh query
      /// parameter replaces it, and the AETW_RefreshRate appSetting overrides both.
      /// </summary>
      protected int _UpdatePanelRefreshRate = 60;
      /// <summary>
      /// Given in minutes. -1 derives the cache time from Twitter's remaining requests, 0 fetches
      /// on every render and removes any cached entry afterwards, and a positive value is used as a
      /// fixed absolute expiry.
      /// </summary>
      protected int _CacheDuration = -1;
      /// <summary>
      /// Pipe-separated list of name=value pairs parsed in CreateChildControls. An options query
      /// parameter replaces the whole string.
      /// </summary>
      protected string _Options = "";
      protected string _LicenseKey = "";

      /// <summary>
      /// Personalised start of the 30-day evaluation. OnPreRender sets it to now the first time it
      /// is still DateTime.MinValue, except on tiles or when an AETW appSetting exists.
      /// </summary>
      protected System.DateTime _InstallDate;
      private string myField = "";

      /// <summary>
      /// Licence error text. RenderContents writes it in place of the tweets when Licensed is still
      /// 0 on a normal page.
      /// </summary>
      private string lic = "";
      /// <summary>
      /// Trace log collected across OnInit, CreateChildControls, OnPreRender and TwitterSearchAPI.
      /// It is written to the page only when trace is true.
      /// </summary>
      private string dmp = "";
      private string lit = "";
      /// <summary>
      /// Refresh interval in milliseconds. It also sets the default Twitter timeout: 60000 gives
      /// (60000 - 10000) / 1000 = 50 seconds.
      /// </summary>
      private int UpdatePanelUpdateDuration = 60000;           // 60 seconds
      private string errTwitt = "";
      /// <summary>
      /// Count sent to the Twitter search or list query. It follows nbrItems except when nbrItems
      /// is the 9999 trace value, and then stays 10.
      /// </summary>
      private int queryNbrItems = 10;
      private string targetBlank = " target=_blank ";
      private IWebPartField myProvider;
      /// <summary>
      /// -1 until rate-limit information has been read from Twitter or restored from hiddenF6. It
      /// is the divisor for the automatic cache time.
      /// </summary>
      public int RemainingRequests = -1;
      public int NewCacheTime;
      /// <summary>
      /// Placeholder of now plus 15 minutes, used until a real reset time is read from the
      /// rate-limit response.
      /// </summary>
      public DateTime LimitResetTime = DateTime.Now.Add(new TimeSpan(0, 15, 0));
      public DateTime LastUpdated;
      public DateTime RateInfoUpdate;
      /// <summary>
      /// 0 means unlicensed and blocks rendering on normal pages. OnPreRender sets it to 4 for a
      /// valid key or a running evaluation.
      /// </summary>
      private int Licensed;
      private int SPVersion;
      private ScriptManager scriptManager;
      private string headerText = "";
      private string cssStyle = "";
      private int timeout = 0;
      private int readWriteTimeout = 0;
      private string testSearchUrl = "";
      /// <summary>
      /// Overridable through the notweets option. It is HTML-encoded when it comes from the query
      /// string.
      /// </summary>
      private string noTweetsMessage = "No Tweets found!";
      private string AnimationJS3 = "";
      private bool isDisabled = false;
      private string twitterWhat = "";
      /// <summary>
      /// Inserted between the Twitter host and the screen name in author links. The option
      /// userlink=0 clears it, so the link points straight at the profile page.
      /// </summary>
      private string userLink = "intent/user?screen_name=";
      private MyEditor edPartWP;
      private int avatarWidth = 48;
      private string avatarStyle = "";
      private int SPBuild = 0;
      private bool floatAvatar = false;
      private bool isTile = false;
      private bool isSPFx = false;
      private bool tls12 = true;
      /// <summary>
      /// Static, so the last evaluated licence text is shared by every instance of this web part in
      /// the application domain.
      /// </summary>
      public static string licenseInfo = "";
      private bool trace = false;
      /// <summary>
      /// Working width, set from _TwitterWidth in CreateChildControls and forced to -1 on tiles.
      /// The picture width in ParseTweetEntities is derived from it.
      /// </summary>
      private int twitterWidth = -1;
      /// <summary>
      /// Effective tweet count after the nbrtweets query override and the MaxTweets clamp. Compared
      /// with 9999 to switch tracing on.
      /// </summary>
      private int nbrItems;

      // Update panel controls

      protected UpdatePanel updatePanel = new UpdatePanel();
      /// <summary>
      /// Holds cachetag + "_" + panel ClientID. Matching it against the current value shows that
      /// the saved time and saved tweets belong to the same query in the same panel.
      /// </summary>
      protected HiddenField hiddenF1_ID = new HiddenField();
      /// <summary>
      /// CreatedAt of the newest tweet already shown, stored as a string and parsed back with
      /// DateTime.Parse to decide which tweets count as new.
      /// </summary>
      protected HiddenField hiddenF2_Time = new HiddenField();
      /// <summary>
      /// XML-serialised AETweet array from the last render. hiddenF5 holds its element count, and
      /// both are used to replay older tweets on the next postback.
      /// </summary>
      protected HiddenField hiddenF4_LastLinq = new HiddenField();
      protected HiddenField hiddenF5_LastLinqCount = new HiddenField();
      /// <summary>
      /// This field and the three after it carry the rate-limit figures across postbacks, so
      /// renders served from the cache can still feed the editor part.
      /// </summary>
      protected HiddenField hiddenF6_LastRemainingRequests = new HiddenField();
      protected HiddenField hiddenF7_LastLimitResetTime = new HiddenField();
      protected HiddenField hiddenF8_LastNewCacheTime = new HiddenField();
      protected HiddenField hiddenF9_LastRateInfoUpdate = new HiddenField();
      /// <summary>
      /// Placed inside the update panel. Its Tick is registered as the panel's only async trigger.
      /// </summary>
      private Timer Timer1 = new Timer();
      private LiteralControl LitCont1 = new LiteralControl();

      //
      // Twitter search string
      //

      [WebBrowsable(true),
      WebDisplayName("Twitter Search String"),
      WebDescription("Enter the Twitter search string or Twitter user name"),
      Personalizable(PersonalizationScope.Shared)]
      public string TwitterWhat
      {
         // Can hold {accountname}, {uid} or {username} tokens that OnPreRender replaces with user
         // data, or "@owner/listname", which selects list mode in TwitterSearchAPI.
         get { return _TwitterWhat; }
         set { _TwitterWhat = value; }
      }

      //
      // API Consumer Key "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Twitter Consumer Key"),
      WebDescription("Enter the Twitter Consumer key from https://dev.twitter.com/apps"),
      Personalizable(PersonalizationScope.Shared)]
      public string ConsumerKey
      {
         get { return _ConsumerKey; }
         set { _ConsumerKey = value; }
      }

      //
      // API Consumer Secret "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Twitter Consumer Secret"),
      WebDescription("Enter the Twitter Consumer Secret from https://dev.twitter.com/apps"),
      Personalizable(PersonalizationScope.Shared)]
      public string ConsumerSecret
      {
         get { return _ConsumerSecret; }
         set { _ConsumerSecret = value; }
      }

      //
      // Access Token "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Twitter Access Token"),
      WebDescription("Enter the Twitter Access Token from https://dev.twitter.com/apps"),
      Personalizable(PersonalizationScope.Shared)]
      public string AccessToken
      {
         get { return _AccessToken; }
         set { _AccessToken = value; }
      }

      //
      // Access Token Secret "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Twitter Access Token Secret"),
      WebDescription("Enter the Twitter Access Token Secret from https://dev.twitter.com/apps"),
      Personalizable(PersonalizationScope.Shared)]
      public string AccessTokenSecret
      {
         get { return _AccessTokenSecret; }
         set { _AccessTokenSecret = value; }
      }

      //
      // Nbr Items "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Max nbr. of Tweets to show"),
      WebDescription("Enter the maximum number of Tweets to be displayed, not more than 200."),
      Personalizable(PersonalizationScope.Shared)]
      public int NbrItems
      {
         // Clamped to MaxTweets in CreateChildControls, whatever value is stored here.
         get { return _NbrItems; }
         set { _NbrItems = value; }
      }

      //
      // Twitter Width (px) "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Web Part width (px)"),
      WebDescription("Enter the web part width in pixels (set to -1 for a responsive layout)"),
      Personalizable(PersonalizationScope.Shared)]
      public int TwitterWidth
      {
         get { return _TwitterWidth; }
         set { _TwitterWidth = value; }
      }

      //
      // Show Avatars "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Avatars"),
      WebDescription("Show or hide avatars"),
      Personalizable(PersonalizationScope.Shared)]
      public bool Avatars
      {
         get { return _Avatars; }
         set { _Avatars = value; }
      }

      //
      // Show Scrollbar "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Scrollbar"),
      WebDescription("Show or hide Scrollbar"),
      Personalizable(PersonalizationScope.Shared)]
      public bool ScrollBar
      {
         get { return _ScrollBar; }
         set { _ScrollBar = value; }
      }

      //
      // Show Time Stamp "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Timestamps"),
      WebDescription("Show or hide the Tweet Timestamps"),
      Personalizable(PersonalizationScope.Shared)]
      public bool TimeStamp
      {
         get { return _TimeStamp; }
         set { _TimeStamp = value; }
      }

      //
      // Show Reply Link "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Reply Links"),
      WebDescription("Show or hide the Tweet Reply Links"),
      Personalizable(PersonalizationScope.Shared)]
      public bool ReplyLink
      {
         get { return _ReplyLink; }
         set { _ReplyLink = value; }
      }

      //
      // Show ReTweet Link "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Retweet Links"),
      WebDescription("Show or hide the Retweet links"),
      Personalizable(PersonalizationScope.Shared)]
      public bool ReTweetLink
      {
         get { return _ReTweetLink; }
         set { _ReTweetLink = value; }
      }

      //
      // Show Favorite Link "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Favorite Links"),
      WebDescription("Show or hide the favorite links"),
      Personalizable(PersonalizationScope.Shared)]
      public bool FavoriteLink
      {
         get { return _FavoriteLink; }
         set { _FavoriteLink = value; }
      }

      //
      // Show Pictures Link "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Pictures"),
      WebDescription("Show or hide the embedded pictures"),
      Personalizable(PersonalizationScope.Shared)]
      public bool ShowPictures
      {
         get { return _ShowPictures; }
         set { _ShowPictures = value; }
      }

      //
      // Show Nbr New Tweets "Check box"
      //

      [WebBrowsable(true),
      WebDisplayName("Show Nbr. of new Tweets"),
      WebDescription("Show or hide the number of new tweets"),
      Personalizable(PersonalizationScope.Shared)]
      public bool ShowNbrTweets
      {
         get { return _ShowNbrTweets; }
         set { _ShowNbrTweets = value; }
      }

      //
      // Tweet Background "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Tweet Background Color"),
      WebDescription("Enter the Tweet background color as a hex RGB value"),
      Personalizable(PersonalizationScope.Shared)]
      public string TweetBG
      {
         get { return _TweetBG; }
         set { _TweetBG = value; }
      }

      //
      // Tweet Foreground "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Tweet Text Color"),
      WebDescription("Enter the Tweet text color as a hex RGB value"),
      Personalizable(PersonalizationScope.Shared)]
      public string TweetFG
      {
         get { return _TweetFG; }
         set { _TweetFG = value; }
      }

      //
      // Text CSS Style "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Text CSS Style"),
      WebDescription("Enter the optional custom CSS style(s) to format the Twitter text"),
      Personalizable(PersonalizationScope.Shared)]
      public string TextStyle
      {
         get { return _TextStyle; }
         set { _TextStyle = value; }
      }

      //
      // Html code to be inserted before the tweets, optional.
      //

      [WebBrowsable(true),
      WebDisplayName("Header Text"),
      WebDescription("Enter the optional header text. HTML is allowed."),
      Personalizable(PersonalizationScope.Shared)]
      public string Header
      {
         get { return _Header; }
         set { _Header = value; }
      }

      //
      // Html code to be inserted after the result area, optional.
      //

      [WebBrowsable(true),
      WebDisplayName("Footer Text"),
      WebDescription("Enter the optional footer text. HTML is allowed."),
      Personalizable(PersonalizationScope.Shared)]
      public string Footer
      {
         get { return _Footer; }
         set { _Footer = value; }
      }

      //
      // "Update Period" "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Update Refresh Rate"),
      WebDescription("Enter the Twitter refresh rate in seconds"),
      Personalizable(PersonalizationScope.Shared)]
      public int UpdatePanelRefreshRate
      {
         get { return _UpdatePanelRefreshRate; }
         set { _UpdatePanelRefreshRate = value; }
      }

      //
      // "Cache Time" "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Cache Retention Time"),
      WebDescription("Enter the Twitter cache retention time in minutes. Set -1 for \"automatic\" to prevent to be blacklisted."),
      Personalizable(PersonalizationScope.Shared)]
      public int CacheDuration
      {
         // Meaning of -1, 0 and positive values is described at the backing field;
         // TwitterSearchAPI branches on all three.
         get { return _CacheDuration; }
         set { _CacheDuration = value; }
      }

      //
      // "Options" "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("Options"),
      WebDescription("Enter additional web part options as needed"),
      Personalizable(PersonalizationScope.Shared)]
      public string Options
      {
         get { return _Options; }
         set { _Options = value; }
      }

      //
      // "License" "Input Text"
      //

      [WebBrowsable(true),
      WebDisplayName("License Key"),
      WebDescription("Enter your Product License Key"),
      Personalizable(PersonalizationScope.Shared)]
      public string LicenseKey
      {
         get { return _LicenseKey; }
         set { _LicenseKey = value; }
      }

      //
      // "Install Date" 
      //

      [WebBrowsable(false),
      WebDisplayName("Install Date"),
      Personalizable()]
      public DateTime InstallDate
      {
         get { return _InstallDate; }
         set { _InstallDate = value; }
      }

      //
      // Create editor parts
      //

      public override EditorPartCollection CreateEditorParts()
      {
         // Creates the custom editor part with a back-reference to this web part. The reference is
         // kept in edPartWP, so TwitterSearchAPI can push rate-limit figures into it during the
         // same request; edPartWP stays null on requests that build no editor.
         ArrayList editorParts = new ArrayList();
         edPartWP = new MyEditor();
         edPartWP.ID = this.ID + "_editorPart";
         edPartWP.MyWp = this;
         editorParts.Add(edPartWP);
         return new EditorPartCollection(editorParts);
      }

      //
      // Connection: Receive a field value from someone else
      //

      private void ReceiveField(object objField)
      {
         // Null and DBNull leave myField unchanged, so an empty provider value keeps the previous
         // search override. Any other value is cast to string.
         if ((objField != null) && (!(objField is DBNull)))
         {
            myField = (string)objField;
         }
      }

      //
      // Connection: Connect someone else that wants to provide a field value
      //

      [ConnectionConsumer("Field")]
      public void SetConnectionInterface(IWebPartField provider)
      {
         this.myProvider = provider;
         // The provider answers through ReceiveField. OnPreRender later uses myField to replace
         // the search string when it is not empty.
         provider.GetFieldValue(new FieldCallback(ReceiveField));
      }

      //
      // Update Tick: Refreash Tweets
      //

      protected void Timer1_Tick(object sender, System.EventArgs e)
      {
         // Runs on each async postback from Timer1 and only rebuilds the literal inside the update
         // panel; the rest of the page is not re-rendered.
         dmp += "<li><b>TimerTick</b>";
         // Tracing is recomputed from the 9999 nbrItems value on every tick. A trace switched on
         // by aetrace or by the trace option is therefore turned off again here unless nbrItems is
         // 9999.
         trace = (nbrItems == 9999);
         // While tracing, the interval is pinned to 30 seconds; otherwise it goes back to the
         // configured duration.
         if (trace) { if (Timer1.Interval != 30000) Timer1.Interval = 30000; }
         else { if (Timer1.Interval != UpdatePanelUpdateDuration) Timer1.Interval = UpdatePanelUpdateDuration; }
         // An empty search string gives a single space instead of calling Twitter.
         if (string.IsNullOrEmpty(twitterWhat)) LitCont1.Text = " ";
         else LitCont1.Text = TwitterSearchAPI();
      }

      //
      // Parse tweet entities
      //

      private string ParseTweetEntities(Entities ent, string cont)
      {
         // Walks the tweet text once with index i and emits HTML that links hashtags, URLs, media
         // and mentions, copying the plain text between them. For "Hi #x there" with a hashtag at
         // Start 3 and End 4, the gap "Hi " is copied first, then the #x link, and i jumps to 5;
         // once all entities are used, " there" is copied to the end of the text. errLoc names the
         // current stage for the trace message.
         string errLoc = "Begin";
         string r = "";
         try
         {
            if (trace) dmp += "<br>" + errLoc + ", count Hash Tags=" + ent.HashTagEntities.Count + ", count Url Tags=" + ent.UserMentionEntities.Count + ", count Url Tags=" + ent.MediaEntities.Count + ", count User Tags=" + ent.UserMentionEntities.Count;
            // One cursor per entity list. Each list is consumed in order, so each must be sorted
            // by Start for every entity to be reached.
            int ixHash = 0; int ixUrl = 0; int ixMedia = 0; int ixUser = 0;
            int thisEntityStart;
            string url;
            // Each pass either emits one entity and skips past it, or copies plain text up to the
            // nearest pending entity start.
            for (int i = 0; i < cont.Length; )
            {
               // Default end of the plain-text run when no entity lowers it. It is replaced by the
               // text length once every list is used up.
               thisEntityStart = i + 1;

               // more to process and starts with a Hash Tag
               errLoc = "Parse Hash Tags";
               if (ixHash < ent.HashTagEntities.Count)
               {
                  // The hashtag start is assigned directly and the later entity types only lower
                  // it, so thisEntityStart ends up as the smallest pending start.
                  thisEntityStart = ent.HashTagEntities[ixHash].Start;
                  if (i == ent.HashTagEntities[ixHash].Start)
                  {
                     // End is treated as inclusive. It is clamped to the last index so that the
                     // trace Substring and the jump to End + 1 stay inside the text.
                     if (ent.HashTagEntities[ixHash].End > (cont.Length - 1)) ent.HashTagEntities[ixHash].End = (cont.Length - 1);
                     if (trace) dmp += "<br>" + HttpUtility.HtmlEncode("ent.HashTagEntities[ixHash].Start=" + ent.HashTagEntities[ixHash].Start + " - " + ent.HashTagEntities[ixHash].End + ": " + ent.HashTagEntities[ixHash].Tag + ", Substring=" + cont.Substring(ent.HashTagEntities[ixHash].Start, ent.HashTagEntities[ixHash].End - ent.HashTagEntities[ixHash].Start + 1));
                     // The tag is prefixed with %23, the URL-encoded #, so the link opens a
                     // Twitter search for the hashtag.
                     r += "<a href='https://twitter.com/search?q=%23" + HttpUtility.HtmlEncode(ent.HashTagEntities[ixHash].Tag) + "' " + targetBlank + ">#" + HttpUtility.HtmlEncode(ent.HashTagEntities[ixHash].Tag) + "</a> ";
                     i = ent.HashTagEntities[ixHash].End + 1;
                     ixHash++;
                     continue;
                  }
               }

               // more to process and starts with a URL
               errLoc = "Parse Url Tags";
               if (ixUrl < ent.UrlEntities.Count)
               {
                  if (thisEntityStart > ent.UrlEntities[ixUrl].Start) thisEntityStart = ent.UrlEntities[ixUrl].Start;
                  // Same inclusive-End clamp as for hashtags, applied before the start check.
                  if (ent.UrlEntities[ixUrl].End > (cont.Length - 1)) ent.UrlEntities[ixUrl].End = (cont.Length - 1);
                  if (i == ent.UrlEntities[ixUrl].Start)
                  {
                     if (trace) dmp += "<br>" + HttpUtility.HtmlEncode("ent.UrlEntities[ixUrl].Start=" + ent.UrlEntities[ixUrl].Start + " - " + ent.UrlEntities[ixUrl].End + ": " + ent.UrlEntities[ixUrl].Url + ", Substring=" + cont.Substring(ent.UrlEntities[ixUrl].Start, ent.UrlEntities[ixUrl].End - ent.UrlEntities[ixUrl].Start + 1));
                     // t.co links are rewritten from http to https. The visible text is the
                     // shortened display URL, not the expanded one.
                     r += "<a href='" + HttpUtility.HtmlEncode(ent.UrlEntities[ixUrl].Url.Replace("http://t.co", "https://t.co")) + "' " + targetBlank + ">" + HttpUtility.HtmlEncode(ent.UrlEntities[ixUrl].DisplayUrl) + "</a> ";
                     i = ent.UrlEntities[ixUrl].End + 1;
                     ixUrl++;
                     continue;
                  }
               }

               // more to process and starts with a media
               errLoc = "Parse Media Tags";
               if (ixMedia < ent.MediaEntities.Count)
               {
                  if (thisEntityStart > ent.MediaEntities[ixMedia].Start) thisEntityStart = ent.MediaEntities[ixMedia].Start;
                  if (ent.MediaEntities[ixMedia].End > (cont.Length - 1)) ent.MediaEntities[ixMedia].End = (cont.Length - 1);
                  if (i == ent.MediaEntities[ixMedia].Start)
                  {
                     // Only the HTTPS media address is used, both for the link target and for any
                     // inline image.
                     url = HttpUtility.HtmlEncode(ent.MediaEntities[ixMedia].MediaUrlHttps);
                     if (trace) dmp += "<br>ent.MediaEntities[ixMedia].Start=" + ent.MediaEntities[ixMedia].Start + " - " + ent.MediaEntities[ixMedia].End + ": " + url + ", Substring=" + HttpUtility.HtmlEncode(cont.Substring(ent.MediaEntities[ixMedia].Start, ent.MediaEntities[ixMedia].End - ent.MediaEntities[ixMedia].Start + 1));
                     string mu = HttpUtility.HtmlEncode(ent.MediaEntities[ixMedia].DisplayUrl);
                     string muL = url.ToLower();
                     // With ShowPictures on and an address ending in .png, .jpg or .gif (case
                     // ignored), the link text becomes an inline image. Otherwise the encoded
                     // display URL is kept as the link text.
                     if (_ShowPictures) if (muL.EndsWith(".png") || muL.EndsWith(".jpg") || muL.EndsWith(".gif"))
                     {
                        // Picture width: a responsive part (-1) uses 100%. With avatars shown, 64
                        // pixels are taken off the part width, so 300 becomes 236.
                        int modWidth = twitterWidth;
                        string maxWidth = modWidth.ToString();
                        if (twitterWidth == -1) maxWidth = "100%";
                        else if (_Avatars) { modWidth -= 64; maxWidth = modWidth.ToString(); }
                        mu = "<br><img class=AETWimage src='" + url + "' border=0 width=" + maxWidth + " vspace=5 />";
                        if (trace) dmp += "..IMAGE";
                     }
                     r += "<a href='" + url + "' " + targetBlank + ">" + mu + "</a> ";
                     i = ent.MediaEntities[ixMedia].End + 1;
                     ixMedia++;
                     continue;
                  }
               }

               // more to process and starts with a User
               errLoc = "Parse User Tags";
               if (ixUser < ent.UserMentionEntities.Count)
               {
                  if (thisEntityStart > ent.UserMentionEntities[ixUser].Start) thisEntityStart = ent.UserMentionEntities[ixUser].Start;
                  if (ent.UserMentionEntities[ixUser].End > (cont.Length - 1)) ent.UserMentionEntities[ixUser].End = (cont.Length - 1);
                  if (i == ent.UserMentionEntities[ixUser].Start)
                  {
                     if (trace) dmp += "<br>" + HttpUtility.HtmlEncode("ent.UserMentionEntities[ixUser].Start=" + ent.UserMentionEntities[ixUser].Start + " - " + ent.UserMentionEntities[ixUser].End + ": " + ent.UserMentionEntities[ixUser].ScreenName + ", Substring=" + cont.Substring(ent.UserMentionEntities[ixUser].Start, ent.UserMentionEntities[ixUser].End - ent.UserMentionEntities[ixUser].Start + 1));
                     r += "<a href='https://twitter.com/intent/user?screen_name=" + HttpUtility.HtmlEncode(ent.UserMentionEntities[ixUser].ScreenName) + "' " + targetBlank + ">@" + HttpUtility.HtmlEncode(ent.UserMentionEntities[ixUser].ScreenName) + "</a> ";
                     i = ent.UserMentionEntities[ixUser].End + 1;
                     ixUser++;
                     continue;
                  }
               }

               // Copy to the end of the whole text OR to the beginning of the next entity, HTML-encoded (Twitter sends it escaped: decoded first, it is not escaped twice)
               errLoc = "Copy Content";
               // With every entity list used up, the rest of the text is copied in one step.
               if (ixHash >= ent.HashTagEntities.Count && ixUrl >= ent.UrlEntities.Count && ixMedia >= ent.MediaEntities.Count && ixUser >= ent.UserMentionEntities.Count)
               { 
                   thisEntityStart = cont.Length;
               }
               r += HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(cont.Substring(i, thisEntityStart - i)));
               // Moves i to the start of the next entity, where the next pass will emit its link.
               i = thisEntityStart;
            }
         }
         catch (Exception f)
         {
            // Any exception ends the walk. The HTML built so far is returned, and the cause is
            // logged only when tracing.
            if (trace) dmp += "<br>Parse Tweet Entities, " + errLoc + ": " + f.Message;
         }
         return r;
      }

      //***********************************************
      //* TwitterSearchAPI
      //***********************************************

      protected string TwitterSearchAPI()
      {
         //****************************
         //* Get Twitter search API data
         //****************************

         int TweetQueryMode;
         // The 9999 trace value asks for 10 tweets; other values ask for nbrItems.
         int nbrRequested = 10;
         if (nbrItems != 9999) nbrRequested = nbrItems;
         // Cache key parts. Search "sharepoint", 5 tweets and automatic caching give cachetag
         // "sharepoint_5_-1" and key "AETwitterEP_sharepoint_5_-1". A change to any of the three
         // values starts a separate cache entry and resets new-tweet tracking.
         string cachetag = twitterWhat + "_" + nbrRequested + "_" + _CacheDuration;
         string cachet = "AETwitterEP_" + cachetag;
         // Carries the new/old state from one tweet to the next while the output loop builds
         // separators.
         bool isNew = false;    // true while the displayed tweets are new
         string tw = twitterWidth.ToString() + "px";
         if (twitterWidth == -1) tw = "100%";
         DateTime lastUpd = DateTime.UtcNow;
         int ixSlash = -1;
         int ixAt = -1;
         string firstDivId = "";
         string avatarSizeAttributes = "";
         string bgColorStyle = "";
         string tweetHtml = "";
         string tweetsHtml = "";
         string fontColorStyle = "";
         TweetQueryMode = 0;
         string tcss = _TextStyle;
         // A css query parameter replaces the configured text style after HTML attribute encoding.
         if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["css"])) tcss = HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["css"]);
         if (isTile) tcss = "font-size:12px;" + tcss;
         bool isHidden = false;
         // A style ending in "showbird" is a flag, not CSS. It is stripped off, and every avatar
         // becomes a fixed bird image without size attributes.
         if (tcss.EndsWith("showbird"))
         {
            tcss = tcss.Replace("showbird", "");
            isHidden = true;
         }
         string statusID = "";
         string errLoc = "";
         string twitterContent = "";
         string avatarUrl = "";
         string actionLinks = "";
         string uri = "";
         int Tweets1_Count = 0;
         int Tweets2_Count = 0;
         string userName = "";
         string greyColor = "#657786";
         AETweet[] Tweets1 = null;

         // Get the UTC offset

         TimeZone tz = TimeZone.CurrentTimeZone;
         // Local offset from UTC. It shifts rate-limit reset times and tweet times into
         // server-local time.
         TimeSpan ts = tz.GetUtcOffset(DateTime.Now);

         // Check search for list mode: "@screeName/ListName"

         ixAt = twitterWhat.IndexOf("@");
         ixSlash = twitterWhat.IndexOf("/");
         if (ixAt == 0 && ixSlash > 0) TweetQueryMode = 2; // mode 2 = list
         else TweetQueryMode = 1;  // mode 1 = search

         // TwitterSearchAPI

         if (trace) dmp += "<br>Check Twitter Cache, Tag=" + HttpUtility.HtmlEncode(cachet) + ", Query Mode=" + TweetQueryMode + "<br>Hidden Field ID=" + HttpUtility.HtmlEncode(hiddenF1_ID.Value);
         // Twitter is called when nothing is cached under the key, or on every render when
         // CacheDuration is 0.
         if (HttpContext.Current.Cache[cachet] == null || _CacheDuration == 0)
         {
            if (trace) dmp += "<li>Call Twitter API";

            if (tls12)
            {
               if (trace) dmp += "<li>Enable TLS1.2";
               // ServicePointManager.SecurityProtocol is process-wide, so this assignment applies
               // to all outgoing connections of the application domain. The tls12=0 option skips
               // it.
               ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            //******************************
            //* Query Twitter via LinqToTwitter
            //******************************

            if (trace) dmp += "<br>Start of LinqToTwitter test<br>";

            // Credentials are read without calling Authorize; a null result ends the render with
            // an authentication message.
            ITwitterAuthorizer auth = DoSingleUserAuth(this, false);
            if (auth == null) return "<br><br>Twitter Authentication failed.";
            TwitterContext ctx = new TwitterContext(auth);
            // The timeout option, in seconds, wins. Otherwise the request may take up to 10
            // seconds less than the refresh interval.
            if (this.timeout > 0) ctx.Timeout = this.timeout;
            else ctx.Timeout = (UpdatePanelUpdateDuration - 10000) / 1000;
            if (this.readWriteTimeout > 0) ctx.ReadWriteTimeout = readWriteTimeout;
            if (!string.IsNullOrEmpty(testSearchUrl))
            {
               if (trace) dmp += "<br>Custom URL=" + testSearchUrl;
               // The searchurl option points search queries at another endpoint.
               // CreateChildControls only accepts it from the configured options, not from the
               // query string.
               ctx.SearchUrl = testSearchUrl;
            }
            if (trace) dmp += "<br>ctx.Timeout=" + ctx.Timeout + "<br>ctx.SearchUrl=" + ctx.SearchUrl + ", ctx.RetryAfter=" + ctx.RetryAfter + ", ctx.BaseUrl=" + ctx.BaseUrl;
            Search srch = null;
            List<Status> tweets = new List<LinqToTwitter.Status>();
            try
            {
               if (TweetQueryMode == 2)
               {
                  // List Mode

                  string screenName = twitterWhat.Substring(1, ixSlash - 1);
                  string listName = twitterWhat.Substring(ixSlash + 1);
                  if (trace) dmp += "<br>TweetQueryMode 2: ScreenName=" + HttpUtility.HtmlEncode(screenName) + ", ListName=" + HttpUtility.HtmlEncode(listName);
                  // First throws when the owner has no list with this slug. The general catch
                  // below then reports it as unreachable, or as a rate-limit or authorisation
                  // problem if the exception text says so.
                  List srchlist = (from list in ctx.List
                                   where list.Type == ListType.Statuses &&
                                   list.Count == queryNbrItems &&
                                   list.IncludeEntities == true &&
                                   list.OwnerScreenName == screenName &&
                                   list.Slug == listName
                                   select list).First();
                  tweets = srchlist.Statuses;
               }
               else
               {
                  // Search Mode

                  if (trace) dmp += "<br>TweetQueryMode 1: TwitterWhat=" + HttpUtility.HtmlEncode(twitterWhat);
                  IQueryable<Search> srchMode = from search in ctx.Search
                                                    where search.Type == SearchType.Search &&
                                                    search.Query == twitterWhat &&
                                                    search.IncludeEntities == true &&
                                                    search.Count == queryNbrItems &&
                                                    search.ResultType == ResultType.Recent
                                                    select search;
                  // Single expects exactly one Search result holding the statuses.
                  srch = srchMode.Single();
                  tweets = srch.Statuses;
               }
            }
            catch (System.Net.WebException e)
            {
               // Failures are sorted by the HTTP status text inside the exception: timeout, 400 or
               // 420 as rate limit, 401 as bad credentials, and everything else as unreachable.
               // Each branch returns its message at once, so nothing is cached.
               if (e.Status == System.Net.WebExceptionStatus.Timeout)
               {
                  return "<br><br>Twitter.com doesn't respond within " + ctx.Timeout + " seconds." +
                  "<br><br>Twitter.com is probably offline." + (trace ? "<br>Request reports: " + e.ToString() + "<br><br>" + dmp + "<br>" + System.DateTime.Now : "");
               }
               else if (e.ToString().IndexOf("(400)") > -1 || e.ToString().IndexOf("(420)") > -1)
               {
                  return "<br><br>The Twitter call rate limit is reached." +
                  (trace ? "<br>Request reports: " + e.ToString() + "<br><br>" + dmp + "<br>" + System.DateTime.Now : "");
               }
               else if (e.ToString().IndexOf("(401)") > -1)
               {
                  return "<br><br>Twitter.com returned: Unauthorized. \"Twitter Configured Consumer Key\" or \"Twitter Consumer Secret\" or \"Twitter Access Token\" or \"Twitter Access Token Security\" are not valid.";
               }
               else
               {
                  return "<br><br>Couldn't reach Twitter.com" +
                  (trace ? ", request reports: " + e.ToString() + "<br><br>" + dmp + "<br>" + System.DateTime.Now : "");
               }
            }
            catch (Exception e)
            {
               if (e.ToString().IndexOf("(400)") > -1 || e.ToString().IndexOf("(420)") > -1)
               {
                  return "<br><br>The Twitter call rate limit is reached." +
                  (trace ? "<br>Request reports: " + e.ToString() + "<br><br>" + dmp + "<br>" + System.DateTime.Now : "");
               }
               else if (e.ToString().IndexOf("(401)") > -1)
               {
                  return "<br><br>Twitter.com returned: Unauthorized. \"Twitter Configured Consumer Key\" or \"Twitter Consumer Secret\" or \"Twitter Access Token\" or \"Twitter Access Token Security\" are not valid.";
               }
               else
               {
                  return "<br><br>Couldn't reach Twitter.com" +
                  (trace ? ", request reports: " + e.ToString() + "<br><br>" + dmp + "<br>" + System.DateTime.Now : "");
               }
            }

            if (trace) dmp += "<br><br>Statuses.Count=" + tweets.Count;
            // Wraps each status in an AETweet, the type that is cached and XML-serialised into
            // hiddenF4.
            Tweets1 = new AETweet[tweets.Count];

            // Show Tweets

            foreach (Status status in tweets)
            {
               if (trace) dmp += "<br><li>" + string.Format(
                 "StatusID: {0, -15}<br> Source: {1}<br>Content: {2}<br> Time: {3}\n",
                 status.StatusID,
                 status.Source,
                 status.Text,
                 status.CreatedAt);
               if (trace) dmp += "<br>User.ProfileImageUrl=" + SPEncode.HtmlEncode(status.User.ProfileImageUrl) + "<br>IncludeContributorDetails=" + status.IncludeContributorDetails + "<br>status.Identifier.ScreenName=" + status.User.Identifier.ScreenName + "<br>status.User.Name=" + status.User.Name;
               Tweets1[Tweets1_Count] = new AETweet();
               Tweets1[Tweets1_Count].status = status;
               Tweets1_Count++;
            }
            dmp += "<br><br>End of LinqToTwitter test<br><br>";

            //***************************************************
            //Get Help Content
            //***************************************************

            try
            {
               // Asks for rate limits of the resource family that matches the query mode, "search"
               // or "lists".
               Help help =
               (from hlp in ctx.Help
                where hlp.Type == HelpType.RateLimits &&
                hlp.Resources == 
                  (TweetQueryMode == 1 ? "search" : "lists")
                select hlp)
               .SingleOrDefault();
               foreach (KeyValuePair<string, List<RateLimits>> limit in help.RateLimits)
               {
                  if (trace) dmp += "<br><br>Category:" + limit.Key;
                  // Reset values are seconds since the Unix epoch. They are added to the epoch and
                  // then shifted by the local UTC offset.
                  DateTime dt = new DateTime(1970, 1, 1);
                  foreach (RateLimits limit2 in limit.Value)
                  {
                     // In the lists family only the /lists/statuses resource is taken, because
                     // that is the one the list query uses.
                     if (limit.Key == "search" || (limit.Key == "lists" && limit2.Resource == "/lists/statuses"))
                     {
                        RemainingRequests = limit2.Remaining;
                        LimitResetTime = dt.AddSeconds(limit2.Reset) + ts;
                        if (edPartWP != null)
                        {
                           edPartWP.RemainingRequests = RemainingRequests;
                           edPartWP.LimitResetTime = LimitResetTime;
                        }

                        // Saved with the reset time in ticks, so a later cache hit can restore
                        // them without calling Twitter.
                        hiddenF6_LastRemainingRequests.Value = RemainingRequests.ToString();
                        hiddenF7_LastLimitResetTime.Value = LimitResetTime.Ticks.ToString();
                        if (trace) dmp += ", Resource: " + limit2.Resource + ", Remaining Requests: " + limit2.Remaining + ", Limit Reset UTC Time: " + LimitResetTime + ", Request Limit: " + limit2.Limit;
                     }
                  }
               }
            }
            catch (Exception e2)
            {
               dmp += "<br>Read Rate Limits: " + e2.Message;
            }

            //***************************************************
            //* Calculate new Cache Time and Request remaining
            //***************************************************

            if (_CacheDuration != 0)
            {
               try
               {
                  // Automatic caching spreads the remaining requests over the time left before the
                  // reset. With 12 minutes left and 4 requests remaining the cache lives 12 / 4 =
                  // 3 minutes; with no requests remaining it lives the full 12. The result is
                  // never less than 1 minute.
                  if (_CacheDuration == -1)
                  {
                     TimeSpan untilReset = LimitResetTime - DateTime.Now;

                     // TimeSpan.Minutes is the minutes part of the interval, not its total length
                     // in minutes.
                     if (RemainingRequests > 0 && untilReset.Minutes > 0)
                     {
                        NewCacheTime = untilReset.Minutes / RemainingRequests;
                     }
                     else
                     {
                        NewCacheTime = untilReset.Minutes;
                     }

                     if (NewCacheTime < 1) NewCacheTime = 1;
                  }
                  else NewCacheTime = -1;

                  RateInfoUpdate = DateTime.Now;
                  if (edPartWP != null)
                  {
                     edPartWP.NewCacheTime = NewCacheTime;
                     edPartWP.RateInfoUpdate = RateInfoUpdate;
                  }
                  hiddenF8_LastNewCacheTime.Value = NewCacheTime.ToString();
                  hiddenF9_LastRateInfoUpdate.Value = RateInfoUpdate.Ticks.ToString();

                  // A fixed positive duration replaces the computed value only after the editor
                  // and hiddenF8 have received it, so they show -1 for fixed durations.
                  if (_CacheDuration > 0) NewCacheTime = _CacheDuration;
               }
               catch (Exception e2)
               {
                  errTwitt += "<br><br>New Cache Time Calculation Error: " + e2.ToString();
               }

               //***********************************************************************
               //* Write Tweets to the Cache
               //***********************************************************************

               try
               {
                  if (trace) dmp += "<br>Write Tweets to Cache, cache time=" + NewCacheTime + " minutes";
                  // The tweets and their count are stored with the same absolute expiry and
                  // NotRemovable priority, so under memory pressure they are not evicted before
                  // that expiry.
                  HttpContext.Current.Cache.Insert(cachet, Tweets1, null, DateTime.Now.AddMinutes(NewCacheTime), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.NotRemovable, null);
                  HttpContext.Current.Cache.Insert(cachet + "_Count", Tweets1_Count, null, DateTime.Now.AddMinutes(NewCacheTime), System.Web.Caching.Cache.NoSlidingExpiration, System.Web.Caching.CacheItemPriority.NotRemovable, null);
               }
               catch (Exception e)
               {
                  errTwitt += "<br><br>Cache Add Error: " + e.ToString();
               }
            }
            else
            {
               if (edPartWP != null) edPartWP.NewCacheTime = -1;
               hiddenF8_LastNewCacheTime.Value = "-1";
            }
         }
         else
         {
            if (trace) dmp += "<br>Get Twitter data from Cache, Cache Duration=" + _CacheDuration;
            // Cache path. Both keys were inserted together, so the count is expected to be present
            // whenever the array is.
            Tweets1 = (AETweet[])(HttpContext.Current.Cache[cachet]);
            Tweets1_Count = (int)(HttpContext.Current.Cache[cachet + "_Count"]);
            if (trace && Tweets1_Count != 0) dmp += "<br>TweetCounts=" + Tweets1_Count + ", StatusID[" + (Tweets1_Count-1) + "]=" + Tweets1[Tweets1_Count-1].status.StatusID;

            //*******************************************************
            //* "Feed this Rate info back" "into Web Part Editor boxes
            //*******************************************************

            if (!string.IsNullOrEmpty(hiddenF6_LastRemainingRequests.Value) && !string.IsNullOrEmpty(hiddenF7_LastLimitResetTime.Value) && !string.IsNullOrEmpty(hiddenF8_LastNewCacheTime.Value) && !string.IsNullOrEmpty(hiddenF9_LastRateInfoUpdate.Value))
            {
               RemainingRequests = int.Parse(hiddenF6_LastRemainingRequests.Value);
               LimitResetTime = new DateTime(long.Parse(hiddenF7_LastLimitResetTime.Value));
               NewCacheTime = int.Parse(hiddenF8_LastNewCacheTime.Value);
               RateInfoUpdate = new DateTime(long.Parse(hiddenF9_LastRateInfoUpdate.Value));
               if (edPartWP != null)
               {
                  edPartWP.RemainingRequests = RemainingRequests;
                  edPartWP.LimitResetTime = LimitResetTime;
                  edPartWP.NewCacheTime = NewCacheTime;
                  edPartWP.RateInfoUpdate = RateInfoUpdate;
               }
            }
         }

         //*****************
         //* Read Response
         //*****************

         if (Tweets1_Count > 0)
         {
            // Build the HTML output

            try
            {
               errLoc = "Read Response Data, UTC Offset=" + ts;
               if (trace) dmp += "<br>" + errLoc;

               errLoc = "Move to updated";
               // Starts from the first tweet's time and rises to the newest CreatedAt seen in the
               // loop. It is written to errTwitt only when tracing.
               lastUpd = Tweets1[0].status.CreatedAt;
               bool mustInit = true;
               // About 1000 days in the past, so with no saved time in hiddenF2 the first tweet
               // always counts as new.
               DateTime lastDT = DateTime.UtcNow - TimeSpan.FromDays(1000);

               // Add avatar widget code

               avatarSizeAttributes = " heigth=" + avatarWidth + " width=" + avatarWidth;
               if (isHidden) avatarSizeAttributes = "";

               // Tweet counters

               DateTime upDT = DateTime.Now;
               string fcol = _TweetFG;
               // A configured colour "444444" becomes "#444444;". A fontcolor query parameter
               // replaces it, after attribute encoding.
               if (!string.IsNullOrEmpty(fcol)) fcol = "#" + fcol + ";";
               if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["fontcolor"])) fcol = HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["fontcolor"]);
               if (!string.IsNullOrEmpty(fcol)) fontColorStyle = "color:" + fcol + ";";
               // Tiles take the background from the bgc query parameter; normal pages use the
               // configured hex colour.
               if (isTile) bgColorStyle = "background-color:" + HttpUtility.HtmlAttributeEncode(HttpContext.Current.Request.QueryString["bgc"]) + ";";
               else if (!string.IsNullOrEmpty(_TweetBG)) bgColorStyle = "background-color: #" + _TweetBG + ";";
               int cntTweets = 0;
               int cntNew = 0;
               // Captured before the field may be filled below. Only a value that matched before
               // this render allows older tweets to be replayed from hiddenF4.
               string oldHiddenID = hiddenF1_ID.Value;
               if (string.IsNullOrEmpty(hiddenF1_ID.Value)) hiddenF1_ID.Value = cachetag + "_" + updatePanel.ClientID;

               errLoc = "Loop Tweets";
               // Tweets are handled in the order Twitter returned them. New-tweet grouping assumes
               // the newest comes first.
               for (int i = 0; i < Tweets1_Count; ++i)
               {
                  // Builds the reply, retweet and like icon links from the status ID. The icons
                  // use Font Awesome classes registered in CreateChildControls.
                  if (_ReplyLink || _ReTweetLink || _FavoriteLink)
                  {
                     errLoc = "Tweet ID from Tweet Array";
                     statusID = Tweets1[i].status.StatusID;
                     if (!string.IsNullOrEmpty(statusID))
                     {
                        greyColor = "#657786";
                        if (_ReplyLink) actionLinks = "<a href='https://twitter.com/intent/tweet?in_reply_to=" + statusID + "' target=_blank title='Reply'><i style='color:" + greyColor + ";font-size:10pt' class='fa fa-comment-o'></i></a>&nbsp;&nbsp;&nbsp;&nbsp;"; else actionLinks = "";
                        if (_ReTweetLink) actionLinks += "<a href='https://twitter.com/intent/retweet?tweet_id=" + statusID + "' target=_blank title='Retweet'><i style='color:" + greyColor + ";font-size:10pt' class='fa fa-retweet'></i></a>&nbsp;&nbsp;&nbsp;&nbsp;"; else actionLinks += "";
                        if (_FavoriteLink) actionLinks += "<a href='https://twitter.com/intent/favorite?tweet_id=" + statusID + "' target=_blank title='Like'><i style='color:" + greyColor + ";font-size:10pt' class='fa fa-heart-o'></i></a>"; else actionLinks += "";
                     }
                     else
                     {
                        statusID = "";
                     }
                  }

                  errLoc = "Get Tweet Content";
                  twitterContent = Tweets1[i].status.Text;
                  tweetHtml = "";

                  errLoc = "Check empty Content";
                  if (!string.IsNullOrEmpty(twitterContent))
                  {
                     errLoc = "Parse Tags";
                     if (trace) dmp += "<br><br>Result Changed: " + isNew + ", content.Length=" + tweetHtml.Length;
                     // Entity parsing runs only on non-empty text; empty text leaves an empty
                     // body.
                     tweetHtml = ParseTweetEntities(Tweets1[i].status.Entities, twitterContent);
                     errLoc = "Fix non SSL links";
                  }

                  // Display image

                  errLoc = "Parse image";
                  if (isHidden)
                  {
                     // The "showbird" style flag replaces every profile image with a fixed image
                     // under the layouts folder.
                     avatarUrl = "/_layouts/images/IxtaTo/twitter.png";
                  }
                  else
                  {
                     // The HTTPS profile image is preferred; the plain HTTP address is used only
                     // when it is empty.
                     avatarUrl = Tweets1[i].status.User.ProfileImageUrlHttps;
                     if (string.IsNullOrEmpty(avatarUrl))
                     {
                        avatarUrl = Tweets1[i].status.User.ProfileImageUrl;
                        if (trace) dmp += "<br><font color=red>ProfileImageUrl=" + avatarUrl + "</font>";
                     }
                  }

                  // Display Date Tooltip

                  errLoc = "Parse updDateTime";
                  upDT = Tweets1[i].status.CreatedAt;
                  if (upDT > lastUpd) lastUpd = upDT;
                  if (trace) dmp += "<br><font color=red>Update Time: " + upDT + "</font>";
                  // The first tweet is compared with the saved newest time, and the saved time is
                  // only trusted when the key in hiddenF1 matches the current query and panel. If
                  // the tweet is newer, its time is saved and the outer first div gets id suffix
                  // _1 so the animation can find it.
                  if (mustInit)
                  {
                     if (hiddenF1_ID.Value == cachetag + "_" + updatePanel.ClientID && !string.IsNullOrEmpty(hiddenF2_Time.Value))
                     {
                        lastDT = DateTime.Parse(hiddenF2_Time.Value);
                        if (trace) dmp += "<br><font color=red>Get last_updated from hidden field: " + lastDT + "</font>";
                     }
                     isNew = upDT.CompareTo(lastDT) > 0;
                     if (isNew)
                     {
                        if (trace) dmp += "<br>Update last_updated hidden field: old value=" + lastDT + ", new value=" + upDT;
                        hiddenF1_ID.Value = cachetag + "_" + updatePanel.ClientID;
                        hiddenF2_Time.Value = upDT.ToString();
                        firstDivId = "id='" + DivIdPrefix + this.ID + "_1'";
                     }
                     mustInit = false;
                  }
                  else
                  {
                     // Later tweets close the previous tweet's table. If a new tweet is followed
                     // by an old one, the new group ends with an "N new tweets" footer. With a
                     // saved time T and tweets newer, newer, older, the third tweet closes the
                     // group with "2 new tweets".
                     bool prevIsNew = isNew;
                     isNew = upDT.CompareTo(lastDT) > 0;
                     if (prevIsNew && !isNew && _ShowNbrTweets)
                     {
                        tweetsHtml += "</table><table class=AETWfooter width=100% style='" + bgColorStyle + "'><tr><td width=35% ><div class=AETWseparator style='border-bottom: 1px dotted #80c080'></div></td><td width=30% >";
                        if (_ShowNbrTweets) tweetsHtml += "<div style='text-align:center;" + bgColorStyle + fontColorStyle + "'><nobreak>&nbsp;" + cntTweets + " new tweet" + (cntTweets == 1 ? "" : "s") + "&nbsp;<nobreak></div>";
                        tweetsHtml += "</td><td width=35% ><div class=AETWseparator style='border-bottom: 1px dotted #80c080'></div></td></tr></table></div>";
                     }
                     else
                     {
                        tweetsHtml += "<tr><td colspan=2><div class=AETWseparator style='width:100%;border-bottom: 1px dotted #80c080'></div></td></tr></table></div>";
                     }

                     if (prevIsNew)
                     {
                        if (isNew)
                        {
                           // Each further new tweet opens a div numbered cntTweets + 1, so new
                           // tweets carry ids _1, _2 and so on for the slide-down script.
                           tweetsHtml += "<div id='" + DivIdPrefix + this.ID + "_" + (cntTweets + 1) + "'><table border=0 cellspacing=5 style='heigth:100%;width:100%;" + bgColorStyle + "'>";
                        }
                     }
                     
                     // Old tweets get an unnumbered div and are not animated.
                     if (!isNew)
                     {
                        tweetsHtml += "<div class=AETWtweet><table class=AETWcell border=0 cellspacing=5 style='heigth:100%;width:100%;" + bgColorStyle + "'>";
                     }
                  }

                  // Counters
                  
                  errLoc = "Counters";
                  cntTweets++;
                  // cntNew counts tweets newer than the saved time. It decides which footer closes
                  // the list after the loop.
                  if (isNew) cntNew++;
                  if (trace) dmp += ", Result Changed: " + isNew;

                  // Get Tweet time

                  string CreateAt = SPUtility.TimeDeltaAsString((upDT.Add(ts) - TimeSpan.FromMinutes(1.0)), DateTime.Now);

                  // Get user name

                  errLoc = "Get ScreenName";
                  // The screen name builds both the avatar link, straight to the profile, and the
                  // author link, which adds the userLink prefix.
                  userName = Tweets1[i].status.User.Identifier.ScreenName;
                  uri = "https://twitter.com/" + userName;
                  if (trace) dmp += "<br>uri=" + uri;
                  if (trace) dmp += "<br>Name=" + userName;
                  if (isNew && trace) dmp += "<br>New Tweet: Last update=" + lastDT + ", updated=" + upDT;

                  // Build output HTML
                  
                  errLoc = "Build HTML Output";
                  tweetsHtml += "<tr style='" + bgColorStyle + "'>";
                  // The avatar cell is also shown when avatars are off but the bird flag is set.
                  if (_Avatars || isHidden)
                  {
                     string avaSize = avatarWidth.ToString();
                     // With avatar=float the avatar cell is left open and no separate text cell is
                     // started, so the text wraps around the image inside one cell.
                     if (floatAvatar) avaSize = "100%";
                     tweetsHtml += "<td valign=top width=" + avaSize + " style='" + fontColorStyle + tcss + "'><a href='" + uri + "' target=_blank><img src='" + avatarUrl + "' style='border:0px;padding: 5px 5px 5px 5px;border-radius:50%;" + avatarStyle + "' align='left'" + avatarSizeAttributes + " ></a>";
                     if (!floatAvatar) tweetsHtml += "<br></td>";
                  }
                  if (!floatAvatar) tweetsHtml += "<td class=AETWtext style='" + fontColorStyle + tcss + "'>";
                  tweetsHtml += "<a class=AETWauthor style='font-weight:bold;color:#303030' href='https://twitter.com/" + userLink + userName + "' target=_blank>" + userName + "</a><br/>" + tweetHtml;
                  // A timestamp alone is right-aligned. With any action link, the links and the
                  // optional timestamp share one row.
                  if (_TimeStamp && !_ReplyLink && !_ReTweetLink && !_FavoriteLink) tweetsHtml += "<br><div style='width:100%;text-align:right;'>" + CreateAt + "</div>";
                  else if (_TimeStamp || _ReplyLink || _ReTweetLink || _FavoriteLink) tweetsHtml += "<br><div style='margin-top:5px;margin-bottom:5px'>" + actionLinks + (_TimeStamp ? "&nbsp;&nbsp;&nbsp;&nbsp;" + CreateAt : "") + "</div>";
                  tweetsHtml += "</td></tr>";
               }

               if (mustInit) tweetsHtml += "<tr><td>No Tweets found for Twitter Search String:</td></tr><tr><td>" + HttpUtility.HtmlEncode(twitterWhat) + "</td></tr>";

               // When every requested tweet is new, the count footer is added after the list,
               // because no old tweet followed to trigger it inside the loop.
               if (cntNew == nbrRequested && _ShowNbrTweets)
               {
                  tweetsHtml += "</table><table class=AETWfooter width=100% style='" + bgColorStyle + "'><tr><td width=35% ><div class=AETWseparator style='border-bottom: 1px dotted #80c080'></div></td><td width=30% >";
                  if (_ShowNbrTweets) tweetsHtml += "<div style='text-align:center;" + bgColorStyle + fontColorStyle + "'><nobreak>&nbsp;" + cntTweets + " new tweet" + (cntTweets == 1 ? "" : "s") + "&nbsp;<nobreak></div>";
                  tweetsHtml += "</td><td width=35% ><div class=AETWseparator style='border-bottom: 1px dotted #80c080'></div></td></tr>";
               }
               else if (cntNew > 0)
               {
                  tweetsHtml += "<tr><td colspan=2><div class=AETWseparator style='width:100%;border-bottom: 1px dotted #80c080'></div></td></tr>";
               }

               tweetsHtml += "</table></div>";

               // Moved here since it should not override last rate info update from cache.
               // Built last Linq from Hidden Fileds "into Web Part Editor box" 

               if (!string.IsNullOrEmpty(hiddenF5_LastLinqCount.Value) && oldHiddenID == cachetag + "_" + updatePanel.ClientID)
               {
                  if (trace) dmp += "<br>From Last hidden field: ";

                  // Rebuild XML
                  
                  Tweets2_Count = 0;
                  // TryParse leaves the count at 0 when the field does not hold a number.
                  int.TryParse(hiddenF5_LastLinqCount.Value, out Tweets2_Count);
                  AETweet[] Tweets2 = new AETweet[Tweets2_Count];
                  System.Xml.Serialization.XmlSerializer Serializer2 = new System.Xml.Serialization.XmlSerializer(typeof(AETweet[]));
                  TextReader Reader2 = new StringReader(hiddenF4_LastLinq.Value);
                  // The deserialised array replaces the one allocated just above, so its real
                  // length comes from the XML, not from the count.
                  Tweets2 = (AETweet[])Serializer2.Deserialize(Reader2);
                  
                  if (trace) dmp += "<br>From hidden fields: TweetCounts2=" + Tweets2_Count + ", Tweets2[" + (Tweets2_Count-1) + "].status.User.Name=" + HttpUtility.HtmlEncode(Tweets2[Tweets2_Count-1].status.User.Name);
                  if (trace) tweetsHtml += "From Last hidden field:<br>";

                  // Display part returned with last full update

                  int cntReplayed = 0;
                  mustInit = true;
                  errLoc = "Loop Tweets in hidden fields";
                  for (int i = 0; i < Tweets2_Count; ++i)
                  {
                     if (_ReplyLink || _ReTweetLink || _FavoriteLink)
                     {
                        statusID = HttpUtility.HtmlEncode(Tweets2[i].status.StatusID);
                        if (!string.IsNullOrEmpty(statusID))
                        {
                           greyColor = "#657786";
                           if (_ReplyLink) actionLinks = "<a href='https://twitter.com/intent/tweet?in_reply_to=" + statusID + "' target=_blank title='Reply'><i style='color:" + greyColor + ";font-size:10pt' class='fa fa-comment-o'></i></a>&nbsp;&nbsp;&nbsp;&nbsp;"; else actionLinks = "";
                           if (_ReTweetLink) actionLinks += "<a href='https://twitter.com/intent/retweet?tweet_id=" + statusID + "' target=_blank title='Retweet'><i style='color:" + greyColor + ";font-size:10pt' class='fa fa-retweet'></i></a>&nbsp;&nbsp;&nbsp;&nbsp;"; else actionLinks += "";
                           if (_FavoriteLink) actionLinks += "<a href='https://twitter.com/intent/favorite?tweet_id=" + statusID + "' target=_blank title='Like'><i style='color:" + greyColor + ";font-size:10pt' class='fa fa-heart-o'></i></a>"; else actionLinks += "";
                        }
                        else
                        {
                           statusID = "";
                        }
                     }

                     errLoc = "Get Tweet Content from hidden field";
                     twitterContent = Tweets2[i].status.Text;
                     tweetHtml = "";
                     errLoc = "Check empty Content";

                     if (!string.IsNullOrEmpty(twitterContent))
                     {
                        errLoc = "Parse Tags from hidden field";
                        tweetHtml = ParseTweetEntities(Tweets2[i].status.Entities, twitterContent);
                        errLoc = "Fix non SSL links from hidden field";
                     }

                     // Display image

                     errLoc = "Parse image from hidden field";
                     if (isHidden)
                     {
                        avatarUrl = "/_layouts/images/IxtaTo/twitter.png";
                     }
                     else
                     {
                        avatarUrl = HttpUtility.HtmlEncode(Tweets2[i].status.User.ProfileImageUrlHttps);
                        if (string.IsNullOrEmpty(avatarUrl))
                        {
                           avatarUrl = HttpUtility.HtmlEncode(Tweets2[i].status.User.ProfileImageUrl);
                           if (trace) dmp += "<br><font color=red>ProfileImageUrl=" + avatarUrl + "</font>";
                        }
                     }

                     // Display Date Tooltip

                     errLoc = "Parse updDateTime from hidden field";
                     DateTime hldDT = Tweets2[i].status.CreatedAt;
                     if (trace) dmp += "<br>updDateTimeHidField Time: " + hldDT + ", updDateTime=" + upDT + "<br>";
                     // upDT still holds the CreatedAt of the last tweet in the current batch. Only
                     // saved tweets older than that are appended, which avoids repeating tweets
                     // already shown.
                     if (hldDT.CompareTo(upDT) < 0)
                     {
                        // Every replayed tweet after the first closes the table and div of the one
                        // before it.
                        if (!mustInit) tweetsHtml += "<tr><td colspan=2><div class=AETWseparator style='width:100%;border-bottom: 1px dotted #80c080'></div></td></tr></table></div>"; else mustInit = false;
                        tweetsHtml += "<div class=AETWtweet><table class=AETWcell border=0 cellspacing=5 style='heigth:100%;width:100%;" + bgColorStyle + "'>";
                        cntReplayed++;

                        // Get tweet time

                        string CreateAt = SPUtility.TimeDeltaAsString((hldDT.Add(ts) - TimeSpan.FromMinutes(1.0)), DateTime.Now);

                        // Get user name

                        errLoc = "Get ScreenName from hidden field";
                        userName = HttpUtility.HtmlEncode(Tweets2[i].status.User.Identifier.ScreenName);
                        uri = "https://twitter.com/" + userName;
                        string profileUri = "https://twitter.com/" + userLink + userName;
                        if (isNew && trace) dmp += "<br>New Tweet: Last update=" + lastDT + ", updated=" + upDT;
                        // Stores the last saved newest time in local time. It is a public field;
                        // this method does not read it again.
                        LastUpdated = lastDT + ts;

                        // Build output HTML

                        tweetsHtml += "<tr style='" + bgColorStyle + "'>";
                        if (_Avatars) tweetsHtml += "<td valign=top width=50 style='" + tcss + "'><a href='" + uri + "' target=_blank><img src='" + avatarUrl + "' style='border:0px;padding: 3px 3px 3px 3px;' align='left'" + avatarSizeAttributes + "></a><br></td>";
                        tweetsHtml += "<td class=AETWtext style='" + fontColorStyle + tcss + "'><a href='" + profileUri + "' target=_blank>" + userName + "</a> " + tweetHtml;
                        if (_TimeStamp && !_ReplyLink && !_ReTweetLink && !_FavoriteLink) tweetsHtml += "<br><div style='width:100%;text-align:right;'>" + CreateAt + "</div>";
                        else if (_TimeStamp || _ReplyLink || _ReTweetLink || _FavoriteLink) tweetsHtml += "<br><div>" + actionLinks + (_TimeStamp ? "&nbsp;&nbsp;&nbsp;&nbsp;" + CreateAt : "") + "</div>";
                        tweetsHtml += "</td></tr>";
                     }
                     // Replay stops once more than nbrRequested saved tweets have been appended.
                     if (cntReplayed > nbrRequested) break;
                  }

                  // Closes the last replayed tweet's table and div, if any tweet was replayed.
                  if (!mustInit) tweetsHtml += "</table></div>"; // end of previous
               }
               if (isNew && trace) dmp += "<br>New Tweet(s)";
            }
            catch (Exception e)
            {
               // A failure while building the output keeps the HTML built so far; the cause shows
               // only in the trace.
               if (trace) dmp += "<br>Read Tweets Data, " + errLoc + ": " + e.Message;
            }
         }
         else
         {
            // Nothing received
            errTwitt += "<br>" + noTweetsMessage;
            // An empty result returns only the no-tweets message, so hidden fields and cache stay
            // as they were.
            return errTwitt + (trace ? "<br>Updated UpdatePanel " + DateTime.Now.ToString() + "<br>" + dmp : "");
         }

         // Cache write for "On Demand"

         if (HttpContext.Current.Cache[cachet] != null && _CacheDuration == 0)
         {
            if (trace) dmp += "<br>Remove Cache " + HttpUtility.HtmlEncode(cachet);
            HttpContext.Current.Cache.Remove(cachet);
            HttpContext.Current.Cache.Remove(cachet + "_Count");
            NewCacheTime = -1;
            if (edPartWP != null) edPartWP.NewCacheTime = NewCacheTime;
         }

         // Write Tweets to hidden fields always

         System.Xml.Serialization.XmlSerializer Serializer = new System.Xml.Serialization.XmlSerializer(typeof(AETweet[]));
         TextWriter Writer = new StringWriter();
         Serializer.Serialize(Writer, Tweets1);
         hiddenF4_LastLinq.Value = Writer.ToString();
         hiddenF5_LastLinqCount.Value = Tweets1_Count.ToString();

         // Additional style options, heigth ect.

         string heightUnit = this.Height.Type.ToString();
         double toolbarHeight = 20;
         switch (heightUnit)
         {
            case "Pixel":
               heightUnit = "px";
               // Eliminate toolbar height
               toolbarHeight = 20;
               break;
            case "Inch":
               heightUnit = "in";
               toolbarHeight = 0.2;
               break;
            case "Cm":
               heightUnit = "cm";
               toolbarHeight = 0.5;
               break;
            case "Mm":
               heightUnit = "mm";
               // Eliminate toolbar height
               toolbarHeight = 5;
               break;
            case "Point":
               heightUnit = "pt";
               toolbarHeight = 14.4;
               break;
            case "Pica":
               heightUnit = "pc";
               toolbarHeight = 1.2;
               break;
            default:
               heightUnit = "px";
               // Eliminate toolbar height
               toolbarHeight = 20;
               break;
         }

         if (trace) errTwitt += "<br>Tweet Update Time=" + (lastUpd + ts);
         string heightStyle = "";
         if (!_ScrollBar)
         {
            // Without a scrollbar, a height of 400px gives "height:380px;"; an empty Height adds
            // no height style.
            if (!this.Height.IsEmpty) heightStyle = "height:" + (this.Height.Value - toolbarHeight) + heightUnit + ";";
         }
         
         // This style becomes the outer container's style in the returned markup. That markup also
         // re-runs AETwittAnimate after each async postback through the PageRequestManager
         // endRequest event.
         string toolbarStyle = heightStyle;

         if (isTile && !isSPFx)
         {
            // Tiles outside an SPFx frame take their height from the h query parameter minus 25
            // pixels, so h=300 gives 275px. A missing or non-numeric h makes int.Parse throw.
            int theHeight = int.Parse(HttpContext.Current.Request.QueryString["h"]);
            theHeight -= 25;
            toolbarStyle = "height:" + theHeight + "px;";
         }
         
         // Merge all

         return errTwitt + headerText + "<div class=AETWContainer style='" + toolbarStyle + "width:" + tw + ";overflow:" + (_ScrollBar ? "auto" : "hidden") + "'>" + "<div class=AETWtweet " + firstDivId + "><table class=AETWcell border=0 cellspacing=5 style='width:100%;" + bgColorStyle + "'>" + tweetsHtml.Replace("<a href=", "<a class=\"AETWAnchor\" href=").Replace("<a class=\" \" href=", "<a class=\"AETWAnchor\" href=") + "</div>" + _Footer + (trace ? "<br>Updated UpdatePanel " + DateTime.Now.ToString() + "<br>" + dmp : "") + "<script type='text/javascript'>var prm = Sys.WebForms.PageRequestManager.getInstance();prm.add_endRequest(function() { AETwittAnimate(); });</script>";
      }

      //
      // One Authentication for all
      //

      private static ITwitterAuthorizer DoSingleUserAuth(WelreTix AETEWebPart, bool CheckAuthentication)
      {
         // Config file accessible?

         string consumerKey = AETEWebPart._ConsumerKey;
         // Each credential is taken from the web part property first, then from its AETW_
         // appSettings key, then from a placeholder string.
         if (string.IsNullOrEmpty(consumerKey)) consumerKey = ConfigurationSettings.AppSettings["AETW_twitterConsumerKey"];
         if (string.IsNullOrEmpty(consumerKey)) consumerKey = "YOUR_TWITTER_CONSUMER_KEY";

         string consumerSecret = AETEWebPart._ConsumerSecret;
         if (string.IsNullOrEmpty(consumerSecret)) consumerSecret = ConfigurationSettings.AppSettings["AETW_twitterConsumerSecret"];
         if (string.IsNullOrEmpty(consumerSecret)) consumerSecret = "YOUR_TWITTER_CONSUMER_SECRET";

         string accessToken = AETEWebPart._AccessToken;
         if (string.IsNullOrEmpty(accessToken)) accessToken = ConfigurationSettings.AppSettings["AETW_twitterAccessToken"];
         if (string.IsNullOrEmpty(accessToken)) accessToken = "YOUR_TWITTER_ACCESS_TOKEN";

         string accessTokenSecret = AETEWebPart._AccessTokenSecret;
         if (string.IsNullOrEmpty(accessTokenSecret)) accessTokenSecret = ConfigurationSettings.AppSettings["AETW_twitterAccessTokenSecret"];
         if (string.IsNullOrEmpty(accessTokenSecret)) accessTokenSecret = "YOUR_TWITTER_ACCESS_TOKEN_SECRET";

         if (string.IsNullOrEmpty(consumerKey) || string.IsNullOrEmpty(consumerSecret) || string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(accessTokenSecret))
         {
            if (AETEWebPart.trace) AETEWebPart.errTwitt += "<br>Twitter credentials error: You need to set credentials in the web part configuration (Twitter Consumer Key, Twitter Consumer Secret, Twitter Access Token, Twitter Access Token Secret) or in web.config/appSettings (AETW_twitterConsumerKey, AETW_twitterConsumerSecret, AETW_twitterAccessToken, AETW_twitterAccessTokenSecret). Visit http://dev.twitter.com/apps for more info.<br>";
            return null;
         }

         // The credentials are only held here. Authorize runs only when CheckAuthentication is
         // true, and TwitterSearchAPI passes false.
         SingleUserAuthorizer auth = new SingleUserAuthorizer
         {
            Credentials = new InMemoryCredentials
            {
               ConsumerKey = consumerKey,
               ConsumerSecret = consumerSecret,
               OAuthToken = accessToken,
               AccessToken = accessTokenSecret
            }
         };

         if (CheckAuthentication) auth.Authorize();

         return auth;
      }

      //*************************************************************
      // Add script manager required to support update panel
      //*************************************************************

      protected override void OnInit(EventArgs e)
      {
         // The update panel and timer need a ScriptManager on the page. One is inserted as the
         // form's first control only if the page has none.
         scriptManager = System.Web.UI.ScriptManager.GetCurrent(this.Page);
         if (scriptManager == null)
         {
            if (trace) dmp += "<br>adding ScriptMananger..";
            try
            {
               scriptManager = new System.Web.UI.ScriptManager();
               // The inserted manager has partial rendering turned off.
               scriptManager.EnablePartialRendering = false;
               this.Page.Form.Controls.AddAt(0, scriptManager);
            }
            catch (Exception e2)
            {
               // A failure is noted in lit, which RenderContents writes above the tweets, and the
               // page goes on loading.
               lit += "<br>ScriptManager Error: " + e2.Message;
               if (trace) dmp += "<li>" + e2.StackTrace;
            }
         }
      }

      //****************************************************************
      // Web part update panel approach
      //****************************************************************

      protected override void CreateChildControls()
      {
         // Disabled?

         isDisabled = (Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled"));
         // AEdisabled=1 in the query string or a title ending in "/disabled" skips everything;
         // OnPreRender and RenderContents check the same flag.
         if (isDisabled) return;

         // Recognize SharePoint Tiles?

         isTile = (HttpContext.Current.Request.QueryString["wp"] != null);
         // A wp parameter marks a tile view, which forces responsive width and enables the bgc,
         // search, h and lk parameters. A non-empty ifr marks an SPFx frame that the page resizes
         // after load.
         isSPFx = (!string.IsNullOrEmpty(Page.Request.QueryString["ifr"]));
         twitterWidth = _TwitterWidth;
         if (isTile) twitterWidth = -1;
         // aetrace=1 turns tracing on for this request; the trace option parsed below can change
         // it again.
         if (HttpContext.Current.Request.QueryString["aetrace"] == "1") trace = true;

         string errLoc = "Start";
         try
         {
            //****************************************************
            //* Get Web Part Properties
            //****************************************************

            string jqueryUrl = ConfigurationSettings.AppSettings["AETW_jqueryUrl"];
            // jQuery is loaded from the AETW_jqueryUrl appSetting, else from a public CDN copy of
            // version 1.7.2.
            if (string.IsNullOrEmpty(jqueryUrl)) jqueryUrl = "https://ajax.googleapis.com/ajax/libs/jquery/1.7.2/jquery.min.js";

            // Get configuration options and override from URL if present

            string optionStr = _Options;
            bool queryOptions = !string.IsNullOrEmpty(Page.Request.QueryString["options"]);
            // Query-string options replace the configured string as a whole, and several options
            // below are then ignored or encoded.
            if (queryOptions) optionStr = Page.Request.QueryString["options"];

            // "timeout=30|avatar=float" sets a 30-second Twitter timeout and floats the avatar. An
            // entry without "=" is treated as a name with an empty value, and unknown names are
            // ignored.
            foreach (string o in optionStr.Split('|'))
            {
               string paraName = o;
               string paraValue = "";
               int ixV = o.IndexOf("=");
               if (ixV > 0)
               {
                  paraValue = o.Substring(ixV + 1);
                  paraName = o.Substring(0, ixV);
               }
               switch (paraName.ToLower())
               {
                  // A non-numeric timeout, rwtimeout or avatarwidth makes int.Parse throw; the
                  // outer catch rethrows it with errLoc.
                  case "timeout": timeout = int.Parse(paraValue); break;
                  case "rwtimeout": readWriteTimeout = int.Parse(paraValue); break;
                  case "searchurl": if (!queryOptions) testSearchUrl = paraValue; break;
                  case "notweets": noTweetsMessage = queryOptions ? HttpUtility.HtmlEncode(paraValue) : paraValue; break;
                  // From the query string, only "none" is accepted, which stops jQuery from being
                  // registered at all.
                  case "jquery": if (!queryOptions || paraValue == "none") jqueryUrl = paraValue; break;
                  case "userlink": if (paraValue == "0") userLink = ""; break;
                  case "avatarwidth": avatarWidth = int.Parse(paraValue); break;
                  case "avatarstyle": avatarStyle = queryOptions ? HttpUtility.HtmlAttributeEncode(paraValue) : paraValue; break;
                  case "tls12": tls12 = (paraValue == "1"); break;
                  case "avatar": floatAvatar = (paraValue == "float"); break;
                  // CSS from the query string has "<" replaced by a CSS escape, so it cannot close
                  // the style element it is written into.
                  case "css": cssStyle = queryOptions ? paraValue.Replace("<", "\\3c ") : paraValue; break;
                  case "trace": trace = (paraValue == "1"); break;
               }
               dmp += "<li>Option " + HttpUtility.HtmlEncode(paraName) + "=" + HttpUtility.HtmlEncode(paraValue);
            }

            if (trace) { dmp += "<li><b>CreateChildControls</b>"; }
            if (trace) dmp += "<li>JQuery URL=" + jqueryUrl;

            // Get search string

            twitterWhat = _TwitterWhat;
            // Tiles may pass the search string as a search query parameter. OnPreRender can
            // replace it again with tokens, the twitter parameter or a connected field.
            if (isTile && HttpContext.Current.Request.QueryString["search"] != null) twitterWhat = HttpContext.Current.Request.QueryString["search"];

            // Get number of tweets, override default if query string is present

            nbrItems = _NbrItems;
            // A nbrtweets query parameter overrides the configured count and must be numeric.
            if (Page.Request.QueryString["nbrtweets"] != null) nbrItems = int.Parse(Page.Request.QueryString["nbrtweets"]);

            // Pass selected values to worker thread

            if (nbrItems != 9999) queryNbrItems = nbrItems;
            if (queryNbrItems > MaxTweets)
            {
               queryNbrItems = MaxTweets;
               nbrItems = MaxTweets;
            }
            // Runs after the options are read and before the panel is assembled below.
            base.CreateChildControls();

            // Load Font Awesome

            CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");

            // Styles
            
            headerText = _Header;
            // Everything from the first <style> tag in the header becomes cssStyle, which
            // RenderContents writes separately; only the text before it stays as header HTML.
            if (headerText.Contains("<style>"))
            {
               int ixS = headerText.IndexOf("<style>");
               cssStyle = headerText.Substring(ixS);
               headerText = headerText.Substring(0, ixS);
            }

            {
               errLoc = "Create Update Panel";

               // SharePoint Update Panel

               int refreshPeriod = _UpdatePanelRefreshRate;

               // Check for config file override

               string AETW_RefreshRate = ConfigurationSettings.AppSettings["AETW_RefreshRate"];
               // Precedence: the AETW_RefreshRate appSetting beats the refresh query parameter,
               // which beats the property. Without the appSetting, refresh=30 gives a 30000 ms
               // interval.
               if (Page.Request.QueryString["refresh"] != null) refreshPeriod = int.Parse(Page.Request.QueryString["refresh"]);
               if (!string.IsNullOrEmpty(AETW_RefreshRate))
               {
                  UpdatePanelUpdateDuration = 1000 * int.Parse(AETW_RefreshRate);
               }
               else
               {
                  UpdatePanelUpdateDuration = 1000 * refreshPeriod;
               }
               if (trace) dmp += "<br>Update Refresh Rate=" + UpdatePanelUpdateDuration;

               // The timer ID comes from the web part ID so it is unique per instance. The async
               // trigger below refers to it.
               Timer1.ID = this.ID + "_WelreTixTimer1";
               if (trace) Timer1.Interval = 30000;
               else Timer1.Interval = UpdatePanelUpdateDuration;
               Timer1.Tick += new System.EventHandler<System.EventArgs>(this.Timer1_Tick);

               // The literal, the timer and all hidden fields live inside the panel's template, so
               // they are posted back and refreshed together on each tick.
               Control cont = updatePanel.ContentTemplateContainer;
               errLoc = "Add Controls to Container";
               cont.Controls.Add(LitCont1);
               cont.Controls.Add(Timer1);
               cont.Controls.Add(hiddenF1_ID);
               cont.Controls.Add(hiddenF2_Time);
               cont.Controls.Add(hiddenF4_LastLinq);
               cont.Controls.Add(hiddenF5_LastLinqCount);
               cont.Controls.Add(hiddenF6_LastRemainingRequests);
               cont.Controls.Add(hiddenF7_LastLimitResetTime);
               cont.Controls.Add(hiddenF8_LastNewCacheTime);
               cont.Controls.Add(hiddenF9_LastRateInfoUpdate);

               updatePanel.ID = this.ID + "_WelreTixUpdatePanel";
               // Conditional mode with the timer as trigger means this panel refreshes only on its
               // own tick, not on other async postbacks on the page.
               updatePanel.UpdateMode = UpdatePanelUpdateMode.Conditional;
               AsyncPostBackTrigger ascptr = new AsyncPostBackTrigger();
               ascptr.ControlID = Timer1.ID;
               ascptr.EventName = "Tick";
               updatePanel.Triggers.Add(ascptr);

               errLoc = "Register Client Script";

               // Register jQuery only once
               if (jqueryUrl != "none") ScriptManager.RegisterClientScriptInclude(this, typeof(UpdatePanel), "jquery_1.7.2", jqueryUrl);

               // Register animation script

               string JQToken = ConfigurationSettings.AppSettings["AETW_jQueryToken"];
               // AETW_jQueryToken lets the script use another jQuery alias when $ is taken; it
               // defaults to $.
               if (string.IsNullOrEmpty(JQToken)) JQToken = "$";

               // TwittHide hides divs _1, _2 and so on while they exist. TwittAnimateStep then
               // starts at queryNbrItems and counts down, skipping missing ids; each div present
               // slides down over one second, followed by a one-second pause. The oldest new tweet
               // appears first and the newest, _1, last.
               AnimationJS3 = "function AETwittAnimate() {\n" +
               "   TwittHide(1);\n" +
               "   TwittAnimateStep(" + queryNbrItems + ");\n" +
               // Slide up
               "   function TwittAnimateStep(AETwittDivId) {\n" +
               "       var DivID = '#" + DivIdPrefix + this.ID + "_' + AETwittDivId;\n" +
               "       if (" + JQToken + "(DivID).length>0) {\n" +
               "           " + JQToken + "(DivID).slideDown(1000,function() {if (AETwittDivId>1) setTimeout(function() {TwittAnimateStep(AETwittDivId - 1);},1000);});\n" +
               "       }\n" +
               "       else {\n" +
               "           if (AETwittDivId>1) TwittAnimateStep(AETwittDivId - 1);\n" +
               "       }\n" +
               "   }\n" +

               // Reset slide up
               "   function TwittHide(AETwittDivId) {\n" +
               "       var DivID = '#" + DivIdPrefix + this.ID + "_' + AETwittDivId;\n" +
               "       if (" + JQToken + "(DivID).length>0) {\n" +
               "           " + JQToken + "(DivID).hide();\n" +
               "           if (AETwittDivId<=" + queryNbrItems + ") TwittHide(AETwittDivId + 1);\n" +
               "       }\n" +
               "   }\n" +
               "}\n";
               // Registered under one key, so with several instances only the first block is kept;
               // it holds the DivIdPrefix and ID of that first instance.
               ScriptManager.RegisterClientScriptBlock(this, typeof(UpdatePanel), "AETW_animateStep", AnimationJS3, true);

               errLoc = "Add Update Panel";

               // The panel is added last, after its controls, trigger and scripts are in place.
               this.Controls.Add(updatePanel);
            }
         }
         catch (Exception e)
         {
            // Any failure is rethrown with the stage that was running, keeping the original as
            // inner exception.
            throw new Exception("Create Child Controls, " + errLoc + ": " + e.Message, e);
         }
      }

      protected override void OnPreRender(EventArgs ea)
      {
         if (isDisabled) return;

         // Web Part Personalization Fields Check (both for tiles and SharePoint Pages)

         if (trace) dmp += "<li><b>PreRender</b>";

         bool checkedPersonalization = false;
         WebPartManager spParts;
         try
         {
            // Personalisation is only marked dirty when a WebPartManager exists for the page.
            spParts = WebPartManager.GetCurrentWebPartManager(this.Page);
            checkedPersonalization = (spParts != null);
         }
         catch (Exception e2)
         {
            lit += "Web Part Manager:" + e2.Message;
         }

         string serverKey = ConfigurationSettings.AppSettings["AETW"];

         // Check Personalization for Installation Date

         if (!isTile && _InstallDate == DateTime.MinValue && string.IsNullOrEmpty(serverKey))
         {
            // Starts the evaluation clock and asks SharePoint to save it, so later requests keep
            // this date.
            _InstallDate = DateTime.Now;
            if (checkedPersonalization) SetPersonalizationDirty();
         }

         // Check for server Wide License

         string licKey = _LicenseKey;
         // Licence key precedence: the web part property, then the AETW appSetting, then the AEWB
         // appSetting, then the feature-folder file, and on tiles the lk query parameter.
         if (string.IsNullOrEmpty(licKey)) licKey = ConfigurationSettings.AppSettings["AETW"];
         if (string.IsNullOrEmpty(licKey)) licKey = ConfigurationSettings.AppSettings["AEWB"]; // "backward compatibility for license key transfer

         // SharePoint Version for license Key validation

         SPVersion = SPFarm.Local.BuildVersion.Major;
         // The farm's major version selects the hive folder below; together with the build number
         // it is also used in the key checks.
         SPBuild = SPFarm.Local.BuildVersion.Build;

         if (trace) dmp += "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;

         // If no individual license Key is provided, try reading global license key from text file in feature folder

         if (string.IsNullOrEmpty(licKey))
         {
            // The layouts path is mapped to the hive of the running version, and License.txt is
            // read from the IxtaTo feature folder next to it. Any read error leaves the key empty.
            try
            {
               // Look into feature folder

               string lFilePath = HttpContext.Current.Server.MapPath("~\\_layouts");
               if (SPVersion == 15) lFilePath = lFilePath.Replace("\\14", "\\15");
               else if (SPVersion == 16) lFilePath = lFilePath.Replace("\\14", "\\16");
               lFilePath = lFilePath.Substring(0, lFilePath.LastIndexOf("\\")) + "\\Features\\IxtaTo\\";
               if (trace) dmp += "<li>Feature Folder=" + lFilePath;

               // Read Key

               System.IO.StreamReader srLic = new System.IO.StreamReader(lFilePath + "License.txt");
               licKey = srLic.ReadToEnd();
               if (trace) dmp += "<br>LicKey=[" + licKey + "]";
               srLic.Close();
            }
            catch (Exception e)
            {
               if (trace) lit += "<br>License File Read Error:" + e.Message;
            }
         }

         // Tiles may carry the key in the lk query parameter when no other source gave one.
         if (string.IsNullOrEmpty(licKey) && isTile) licKey = HttpContext.Current.Request.QueryString["lk"];

         if (string.IsNullOrEmpty(licKey))
         {
            // Eval mode if no serverkey and no license key

            if (!isTile)
            {
               // Without a key, normal pages count days from InstallDate. Ten days gives "20 days
               // left"; more than 30 days sets the expiry message and leaves Licensed at 0.
               TimeSpan daysUsed = DateTime.Now - _InstallDate;
               if (daysUsed.Days > 30) lic = "30 day Evaluation period has expired!";
               else
               {
                  Licensed = 4;
                  licenseInfo = "30 day Evaluation period: " + (30 - daysUsed.Days) + " days left";
               }
            }
         }
         else
         {
            // Check Licence Key

            try
            {
               // Starts as invalid; only a key that passes every check below clears the message
               // and sets Licensed.
               licenseInfo = "";
               lic = "Invalid License Key";
               // The key is split on '-'. Missing or non-numeric parts throw and fall into the
               // catch, which reports a key error.
               string[] keyParts = licKey.Split('-');
               if (keyParts[0] == "AETW" && keyParts[1] == "3" || keyParts[0] == "AEWB")
               {
                  // Read License

                  int nbrClients = int.Parse(keyParts[2]);
                  int nbrDays = int.Parse(keyParts[3]);
                  int nbrServ = int.Parse(keyParts[4]);
                  if (SPVersion == 16 && SPBuild > 10000 && nbrDays < 28130 && nbrServ != 11) { lic = "No valid SP 2019 License Key"; }
                  else if (SPVersion == 16 && nbrDays < 27254) { lic = "No valid SP 2016 License Key"; }

                  // Calculate code for validation
                  else
                  {
                     // The checksum combines the three numeric fields with a value derived from
                     // the third and fourth letters of the prefix and compares the result with the
                     // sixth field. AEWB keys use a shorter checksum of two fields.
                     int licCode1 = ((int)keyParts[0][2] - 64) * 1000 + ((int)keyParts[0][3] - 64);
                     int licCodeChk = (nbrClients + nbrDays + nbrServ + licCode1) % 999;
                     if (keyParts[0] == "AEWB") licCodeChk = (nbrClients + nbrDays) % 99;
                     if (licCodeChk == int.Parse(keyParts[5]))
                     {

                        // Check (Trial) Expiration

                        DateTime d1951 = new DateTime(1951, 10, 17);
                        TimeSpan daysUsed = DateTime.Now - d1951;
                        int ixD1951 = daysUsed.Days;
                        // The day field is compared with the number of days elapsed since a fixed
                        // reference day, so a key stops working once that count passes it.
                        if (ixD1951 <= nbrDays)
                        {
                           // All is valid

                           lic = "";
                           Licensed = 4;
                           // When the server field is 11, the days left are shown as an evaluation
                           // notice while the key stays valid.
                           if (nbrServ == 11) licenseInfo = "Evaluation copy:" + (nbrDays - ixD1951) + " days left";
                        }
                        else lic = "Trial License has expired!";
                     }
                  }
               }
            }
            catch
            {
               // Any parsing failure replaces the message with a generic key error; Licensed stays
               // 0.
               lic = "License Key Error";
            }
         }

         // Register Error & Warning Messages

         if (Licensed == 0 && !isTile) lic += "<br><b><a href='http://www.contoso.example/apps/page.asp?Q=5794'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2021 <a href='http://www.contoso.example'>CONTOSO WEB PARTS</a>)";

         // Set Search Paramenters

         bool hasProvider = false;
         // Only the first matching token is replaced: {accountname} with the full login name,
         // {uid} with the part after the domain backslash ("corp\\someone" becomes "someone"), or
         // {username} with the display name. When a token is present, the twitter parameter and
         // the connection override are skipped.
         if (twitterWhat.Contains("{"))
         {
            SPUser spu = SPContext.Current.Web.CurrentUser;
            if (twitterWhat.Contains("{accountname}")) twitterWhat = twitterWhat.Replace("{accountname}", spu.LoginName);
            else if (twitterWhat.Contains("{uid}")) { string su = spu.LoginName; if (trace) dmp += "<li>Login Name=" + su; int ixU = su.IndexOf("\\"); if (ixU > 0) su = su.Substring(ixU + 1); twitterWhat = twitterWhat.Replace("{uid}", su); }
            else if (twitterWhat.Contains("{username}")) twitterWhat = twitterWhat.Replace("{username}", spu.Name);
         }
         else
         {
            // Get all query string parameters

            if (HttpContext.Current.Request.QueryString["twitter"] != null) twitterWhat = HttpContext.Current.Request.QueryString["twitter"];
            // A connected provider's non-empty field value overrides the twitter query parameter.
            hasProvider = (myProvider != null);
            if (trace) dmp += "<li>Connected: " + hasProvider;

            // Get connection query string

            try
            {
               if (hasProvider && (!((object)myField is DBNull)) && !string.IsNullOrEmpty(myField)) twitterWhat = myField;
            }
            catch (Exception e2)
            {
               lit += "Connection Error:" + e2.Message;
            }
         }

         // Without a search string or a connection, the part shows a configuration notice, and the
         // base pre-render is skipped.
         if (string.IsNullOrEmpty(twitterWhat) && !hasProvider)
         {
            lit += "<br>Web Part not yet configured!<br>";
            return;
         }

         if (trace) dmp += "<br>Twitter SearchString=" + HttpUtility.HtmlEncode(twitterWhat);
         base.OnPreRender(ea);
      }

      //************************
      // Render this web part
      //************************

      protected override void RenderContents(HtmlTextWriter writer)
      {
         // Order matters: licensing and the final search string are settled in OnPreRender before
         // the fetch here, and an unlicensed normal page writes only the licence message without
         // calling Twitter.
         if (isDisabled) return;
         if (trace) dmp += "<li><b>Render</b>";
         if (Licensed == 0 && !isTile) { writer.Write("<br>" + lic); return; }
         if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "<li>RENDER</ul>");

         // A bare CSS string is wrapped in a style element; header-derived CSS already starts with
         // the tag.
         if (!string.IsNullOrEmpty(cssStyle))
         {
            if (!cssStyle.StartsWith("<style>")) cssStyle = "<style>" + cssStyle + "</style>";
            writer.Write(cssStyle);
         }

         writer.Write(lit);
         if (isTile && Licensed == 0) writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.contoso.example/apps/page.asp?Q=5794' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2021 <a href='http://www.contoso.example' target=_blank>CONTOSO WEB PARTS</a></div>");
         // Every full render fetches or reads from the cache once; later refreshes come from
         // Timer1_Tick on async postbacks.
         if (string.IsNullOrEmpty(twitterWhat)) LitCont1.Text = " ";
         else LitCont1.Text = TwitterSearchAPI();
         updatePanel.RenderControl(writer);

         // Resize SPFx Frame on Tile

         if (isSPFx)
         {
            // In an SPFx frame, after load the parent frame whose id is AEIF_ plus the ifr value
            // gets this part's scroll height, so the frame fits the content.
            string thisIndex = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
            String jsNotice = "<script type=\"text/javascript\">\n";
            jsNotice += "window.onload=function() {window.parent.document.getElementById('AEIF_" + thisIndex + "').height=document.getElementById('" + this.ClientID + "').scrollHeight};\n";
            jsNotice += "</script>\n";
            writer.Write(jsNotice);
         }
      }
   }
}
