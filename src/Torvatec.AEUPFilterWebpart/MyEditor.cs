/*
 * Shows product information and a license line in the web part's tool pane instead of editing any
 * properties. RenderContents writes everything, and the sync and apply overrides do no work.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Security;

using Microsoft.Office.Server;
using Microsoft.SharePoint.Administration;
using Microsoft.Office.Server.UserProfiles;

namespace AEUPFilterWebpart
{
    public class MyEditor : EditorPart
    {
        #region EditorPart Members

        /// <summary>
        /// Writes raw HTML straight to the writer. All text is fixed except the license line.
        /// </summary>
        protected override void RenderContents(HtmlTextWriter writer)
        {
            writer.Write("AE User Profile Filter Web Part<br>&copy; 2022 <a href='http://www.torvatec.example/sharepoint' title='Torvatec Engineering Sharepoint Homepage'>TORVATEC ENGINEERING AG</a>");
            writer.Write("<br><span style='color:gray'>Version 1.0.21</span>");
            writer.Write("&nbsp;<a href='http://www.torvatec.example/apps/page.asp?Q=5835' target=_blank>(Details..)</a>");
            // The license text is read from AEUPFilter each time the part renders.
            writer.Write("<br>" + AEUPFilter.licenseInfo);
        }
        /// <summary>
        /// There are no editor controls, so there is nothing to load from the web part.
        /// </summary>
        public override void SyncChanges() { }
        /// <summary>
        /// Returning true reports success, so applying the tool pane never fails because of this
        /// part.
        /// </summary>
        public override bool ApplyChanges() { return true; }
        #endregion
    }
}
