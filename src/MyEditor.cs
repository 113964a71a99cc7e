/*
 * Renders a read-only editor pane showing product text, the static license message and the web
 * part's request-limit figures, which are copied once into this editor's fields on first render.
 * SyncChanges and ApplyChanges change nothing, so editing never writes values back to the part.
 */
using System;
using System.Web;
using System.Web.UI;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls.WebParts;

namespace IxtaTo
{
    public class MyEditor : EditorPart
    {
        public DateTime LimitResetTime;
        public DateTime RateInfoUpdate;
        public int NewCacheTime;
        public WelreTix MyWp;
        /// <summary>
        /// The -1 sentinel means the figures have not yet been copied from MyWp.
        /// </summary>
        public int RemainingRequests = -1;

       
        protected override void RenderContents(HtmlTextWriter writer)
        {        
            writer.Write("Twitter Enterprise Web Part<br>&copy; 2021 <a href='http://www.fabrikam.example/apps/page.asp?Q=5794' title='Fabrikam Solutions Sharepoint'>FABRIKAM SOLUTIONS</a>");
            writer.Write("<br><span style='color:gray'>Version 2.0.21</span>");
            if (WelreTix.licenseInfo!="") 
                writer.Write("<br/><font color=green>" + WelreTix.licenseInfo + "</font>");

            // MyWp must be assigned before rendering. If MyWp also reports -1, the copy repeats on
            // the next render and no figures appear.
            if (RemainingRequests == -1)
            {
                RemainingRequests = MyWp.RemainingRequests;
                LimitResetTime = MyWp.LimitResetTime;
                NewCacheTime = MyWp.NewCacheTime;
                RateInfoUpdate = MyWp.RateInfoUpdate;
            }
            if (RemainingRequests != -1)
            {
                // The update time is shown only if it is less than a month old, so
                // DateTime.MinValue is skipped.
                if (RateInfoUpdate > DateTime.Now.AddMonths(-1)) 
                        writer.Write("<br>Updated "+RateInfoUpdate+":");
                // A NewCacheTime of -1 omits the cache sentence. Only values above 1 get a plural,
                // so 1 gives "1 minute" and 0 gives "0 minute".
                writer.Write("<br>" + 
                    RemainingRequests + " remaining Twitter requests until<br>" + 
                    LimitResetTime + (NewCacheTime==-1?"":".<br>Calculated cache time: "+NewCacheTime+ " minute"+(NewCacheTime>1?"s":"")));
                
            }
        }

        public override void SyncChanges()
        {
           }   

        /// <summary>
        /// Reports success without applying any value to the part.
        /// </summary>
        public override bool ApplyChanges()
        {                
                return true;
        }

    }
}
