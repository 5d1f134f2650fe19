// Stand-in for SharePoint Server's controls and web part interfaces, which cannot be had here.
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    // A plain text input for account names, in place of SharePoint's people picker.
    public class PeopleEditor : WebControl, IPostBackDataHandler
    {
        public bool AllowTypeIn { get; set; }

        public bool MultiSelect { get; set; }

        public bool ValidatorEnabled { get; set; }

        // The accounts as they were typed.
        public string CommaSeparatedAccounts { get; private set; }

        protected override HtmlTextWriterTag TagKey
        {
            get { return HtmlTextWriterTag.Input; }
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Type, "text");
            writer.AddAttribute(HtmlTextWriterAttribute.Name, UniqueID);
            writer.AddAttribute(HtmlTextWriterAttribute.Value, CommaSeparatedAccounts);
            base.AddAttributesToRender(writer);
        }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            CommaSeparatedAccounts = postCollection[postDataKey];
            return false;
        }

        public void RaisePostDataChangedEvent()
        {
        }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public interface ITransformableFilterValues
    {
        bool AllowAllValue { get; }
        bool AllowEmptyValue { get; }
        bool AllowMultipleValues { get; }
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
    }
}
