/*
 * Builds a SharePoint filter web part whose choices come from User Profile data and hands the
 * selected value to connected web parts through ITransformableFilterValues. CreateChildControls
 * parses the pipe-separated Options text and works out the property spec and a preset from the
 * URL, a cookie or the current user. It reads profiles under elevated privileges, cached or
 * enumerated, and fills one list control or tab markup, or computes a single value for the User,
 * Transparent and report paths. A consumer reading ParameterValues sets isFilterConnected and
 * triggers that build, then gets the current selection. OnPreRender evaluates the license, prunes
 * items against a received field value and writes the remember cookie; RenderContents emits the
 * controls and the text gathered in lit, lic and dmp.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.Office.Server.Audience;
using System.Web;
using System.Security.Policy;
using System.IO;
using System.Collections.ObjectModel;

namespace AEUPFilterWebpart
{
    /// <summary>
    /// Acts both as a filter provider, handing out this same instance from its connection point,
    /// and as an IWebPartField consumer. The two roles meet in OnPreRender, where a field value
    /// received from a provider is used to prune the list items this part built.
    /// </summary>
    public class AEUPFilter : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues
    {
        /// <summary>
        /// CreateChildControls turns the chosen member into exactly one of the flags combo, radio,
        /// check, tabbd, vtabs, cuser, trans or ppick. User and Transparent add no input control;
        /// they only compute a value for consumers.
        /// </summary>
        public enum FilterTypes { Dropdown, RadioButtons, Checkboxes, Tabs, List, User, Transparent, PeoplePicker };
        /// <summary>
        /// Rightadjust right-aligns the label cell, Vertical replaces the cell break between label
        /// and control with a line break, and Leftadjust keeps the left-aligned two-cell row.
        /// </summary>
        public enum Layouts { Vertical, Leftadjust, Rightadjust };
        protected string _Label = "";
        protected string _UserProfileProperty = "";
        protected string _DefaultValue = "";
        protected bool _RememberLastValue = false;
        protected string _FilterCSS = "";
        protected string _LabelCSS = "";
        protected string _FilterControlCSS = "";
        protected Layouts _Layout = Layouts.Leftadjust;
        protected FilterTypes _FilterType = FilterTypes.Dropdown;
        /// <summary>
        /// In minutes. A cached profile list is read only when this is non-zero, and a new list is
        /// stored only when it is positive, so zero turns caching off completely.
        /// </summary>
        protected int _CacheDuration = 0;
        /// <summary>
        /// Pipe-separated name=value pairs parsed at the start of CreateChildControls, for example
        /// "trace=1|maxusers=50|exclude=Temp;Test".
        /// </summary>
        protected string _Options = "";
        protected string _LicenseKey = "";
        /// <summary>
        /// Stays DateTime.MinValue until the first OnPreRender stamps it; the keyless evaluation
        /// countdown is measured from it.
        /// </summary>
        protected DateTime _InstallDate;
        /// <summary>
        /// lic collects license messages, lit collects user-visible errors and notes, and dmp
        /// collects trace markup. RenderContents writes lic and lit, and writes dmp only when trace
        /// is on.
        /// </summary>
        private string lic = "";
        private string lit = "";
        private string dmp = "";
        /// <summary>
        /// Set only when RememberLastValue is on; the same name is read in CreateChildControls and
        /// written in OnPreRender.
        /// </summary>
        private string cookieName = "";
        /// <summary>
        /// Profile property name used by the User path; RenderContents uses it as the query string
        /// key for the URL-filter redirect.
        /// </summary>
        private string cuserProperty = "";
        private string currentUser = "";
        /// <summary>
        /// Static, so every instance in the worker process shares it and the last OnPreRender to
        /// run decides its content.
        /// </summary>
        public static string licenseInfo = "";
        private string cssStyle = "";
        /// <summary>
        /// Overridden by the maxusers option; only the AllReports recursion in ResolveReports
        /// checks it.
        /// </summary>
        private int maxUsers = 999;
        private bool trace = false;
        /// <summary>
        /// Instance fields start fresh on each request, so this is true only after a consumer has
        /// read ParameterValues during the current request.
        /// </summary>
        private bool isFilterConnected = false;
        /// <summary>
        /// comboValues and comboCounter are parallel lists: the entry at index k is "value~display"
        /// and the counter at the same index is how many profiles produced it. Both must be added
        /// together to keep the indexes aligned.
        /// </summary>
        private ArrayList comboValues = new ArrayList();
        private ArrayList comboCounter = new ArrayList();
        /// <summary>
        /// Filled from the option "filter=Property=Value"; when set, only profiles whose Property
        /// equals Value exactly contribute list entries.
        /// </summary>
        private string inclusionFilterProperty = "";
        private string inclusionFilterValue = "";
        private DropDownList filterCombo;
        private RadioButtonList filterRadio;
        private CheckBoxList filterCheckbox;
        private string myField = "";
        /// <summary>
        /// Exactly one of these eight flags is true for any FilterType member; they are computed
        /// from _FilterType in CreateChildControls and read by every later stage.
        /// </summary>
        private bool combo;
        private bool radio;
        private bool check;
        private bool tabbd;
        private bool vtabs;
        private bool cuser;
        private bool trans;
        private bool ppick;
        private PeopleEditor pedi;
        /// <summary>
        /// The value handed to consumers. Tabs and lists take it from the posted event argument,
        /// report and User paths compose it from profiles, and the list controls overwrite it when
        /// ParameterValues reads their selection.
        /// </summary>
        private string myFilterValue = "";
        /// <summary>
        /// Holds the tab value before a "/empty=" marker clears myFilterValue, so the remember
        /// cookie keeps what the user clicked.
        /// </summary>
        private string myTabValue = "";
        /// <summary>
        /// Value computed for the User type. It is written to the cookie, appended to the URL by
        /// the URL-filter redirect and shown next to the account name.
        /// </summary>
        private string myUserValue = "";
        private bool isUrlFilter;
        private bool isDisabled = false;
        /// <summary>
        /// Set only by the option maildomain=0; the User path then cuts each profile value at its
        /// first "@".
        /// </summary>
        private bool stripMailDomain;
        /// <summary>
        /// Major build version of the local farm. OnPreRender uses 15 or 16 to rewrite the layouts
        /// path when looking for the license file.
        /// </summary>
        private int SPVersion = 0;
        private bool hideUser;
        /// <summary>
        /// Counts profiles handled by the current build. It stays zero only when nothing was found,
        /// which produces the "No User Profiles found" note unless the type is Transparent.
        /// </summary>
        private int nbrUsers;
        /// <summary>
        /// Static, so it counts CreateChildControls runs across all instances and requests in the
        /// process.
        /// </summary>
        private static int AEUPFilterInstanceCounter = 0;

        /// <summary>
        /// When left empty, the wrapping table and label cell are not emitted at all, and neither
        /// are the closing tags.
        /// </summary>
        [WebDisplayName("Filter Label")]
        [WebDescription("Enter the filter label to be displayed")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string Label
        {
            get { return _Label; }
            set { _Label = value; }
        }

        [WebDisplayName("Filter Type")]
        [WebDescription("select the filter type")]
        [WebBrowsable(true)]
        [Personalizable()]
        public FilterTypes FilterType
        {
            get { return _FilterType; }
            set { _FilterType = value; }
        }

        [WebDisplayName("User Profile Property")]
        [WebDescription("Enter the User Profile Property to be used as the filter values")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string UserProfileProperty
        {
            get { return _UserProfileProperty; }
            set { _UserProfileProperty = value; }
        }

        /// <summary>
        /// A value in braces is not used literally. The named property is read from the current
        /// user's profile and the item whose display text matches it is preselected; for the User
        /// type the same name is also read as a query string parameter holding the account to look
        /// up. For example, "{Department}" preselects the item shown as the user's department.
        /// </summary>
        [WebDisplayName("Default Value")]
        [WebDescription("optionally enter the default value for the initial filter setting")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string DefaultValue
        {
            get { return _DefaultValue; }
            set { _DefaultValue = value; }
        }

        /// <summary>
        /// On, the selection is written to a cookie in OnPreRender and read back as a preset by the
        /// next CreateChildControls.
        /// </summary>
        [WebDisplayName("Persist last value")]
        [WebDescription("remember the most recent entry made by the user")]
        [WebBrowsable(true)]
        [Personalizable()]
        public bool RememberLastValue
        {
            get { return _RememberLastValue; }
            set { _RememberLastValue = value; }
        }

        [WebDisplayName("Filter Box CSS Style")]
        [WebDescription("Enter the optional CSS style for the filter")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string FilterCSS
        {
            get { return _FilterCSS; }
            set { _FilterCSS = value; }
        }

        [WebDisplayName("Label CSS Style")]
        [WebDescription("Enter the optional CSS style for the filter label")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string LabelCSS
        {
            get { return _LabelCSS; }
            set { _LabelCSS = value; }
        }

        [WebDisplayName("Filter Control CSS Style")]
        [WebDescription("Enter the optional CSS style for the filter control")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string FilterControlCSS
        {
            get { return _FilterControlCSS; }
            set { _FilterControlCSS = value; }
        }

        [WebDisplayName("Form Label Layout")]
        [WebDescription("choose how the form label should be positioned")]
        [WebBrowsable(true)]
        [Personalizable()]
        public Layouts Layout
        {
            get { return _Layout; }
            set { _Layout = value; }
        }

        [WebDisplayName("Cache Retention Time")]
        [WebDescription("Enter the cache retention time in minutes")]
        [WebBrowsable(true)]
        [Personalizable()]
        public int CacheDuration
        {
            get { return _CacheDuration; }
            set { _CacheDuration = value; }
        }

        [WebDisplayName("Options")]
        [WebDescription("Enter any additional optional web part options as needed")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string Options
        {
            get { return _Options; }
            set
            { _Options = value; }
        }

        /// <summary>
        /// Checked before the AEUF and AEWB app settings and the License.txt file; the first
        /// non-empty source wins.
        /// </summary>
        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        [WebBrowsable(true)]
        [Personalizable()]
        public string LicenseKey
        {
            get { return _LicenseKey; }
            set
            { _LicenseKey = value; }
        }

        /// <summary>
        /// Not browsable but personalizable, so the stamp set on first render is saved with the
        /// part once personalization is marked dirty.
        /// </summary>
        [WebDisplayName("Install Date")]
        [WebBrowsable(false)]
        [Personalizable()]
        public DateTime InstallDate
        {
            get { return _InstallDate; }
            set
            { _InstallDate = value; }
        }

        /// <summary>
        /// Callback for the field provider. A null value leaves myField unchanged, and while
        /// myField is empty OnPreRender keeps every item whose text carries a key.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if (objField != null)
            {
                myField = (string)objField;
            }
        }

        /// <summary>
        /// Keeps the provider so OnPreRender can tell that a field connection exists, then asks it
        /// for the value through ReceiveField.
        /// </summary>
        [ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }

        /// <summary>
        /// These three flags are fixed answers to consumers: no "all" value, empty values allowed,
        /// multiple values allowed.
        /// </summary>
        public bool AllowAllValue
        {
            get
            {
                return false;
            }
        }

        public bool AllowEmptyValue
        {
            get
            {
                return true;
            }
        }

        public bool AllowMultipleValues
        {
            get
            {
                return true;
            }
        }

        private IWebPartField myProvider;

        private string _valueField;
        /// <summary>
        /// Returns _valueField when it is non-empty; otherwise consumers see the fixed parameter
        /// name "AE Filter Value".
        /// </summary>
        public string ParameterName
        {
            get
            {
                if (_valueField != null && _valueField.Length > 0)
                {
                    dmp += "<li>Filter Get Value=" + _valueField;
                    return _valueField;
                }
                else
                {
                    dmp += "<li>Filter Get Value";
                    return "AE Filter Value";
                }
            }
        }

        /// <summary>
        /// Invoked by each connected consumer, possibly several times per request; every call
        /// appends to the trace and recomputes the value from the current control state.
        /// </summary>
        public ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                dmp += "<li>Filter parameter Values Entry";
                // The flag is set before EnsureChildControls on purpose. If the child controls are
                // not built yet, CreateChildControls runs with the flag already true, which
                // enables its tab postback branch that reads __EVENTARGUMENT.
                isFilterConnected = true;
                EnsureChildControls();

                // The collection always has one element; several checked boxes are joined into
                // that one string instead of becoming separate values.
                string[] myFilterValues = new string[1];

                // CreateChildControls creates at most one of these controls, so the order of the
                // checks only selects whichever one exists. For tabs, lists, User and Transparent
                // none exists and myFilterValue keeps what CreateChildControls computed.
                if (filterCombo != null)
                {
                    myFilterValue = filterCombo.SelectedValue;
                    if (String.IsNullOrEmpty(myFilterValue))
                    {
                        myFilterValue = null;
                    }
                }
                else if (filterRadio != null)
                {
                    myFilterValue = filterRadio.SelectedValue;
                    if (String.IsNullOrEmpty(myFilterValue))
                    {
                        myFilterValue = null;
                    }
                }
                else if (pedi != null)
                {
                    // The people picker is single-select, so this holds at most one account.
                    myFilterValue = pedi.CommaSeparatedAccounts;
                    if (String.IsNullOrEmpty(myFilterValue))
                    {
                        myFilterValue = null;
                    }
                }
                else if (filterCheckbox != null)
                {
                    // The value is rebuilt from scratch on every read. With items "A" and "B"
                    // checked, the result is "A|B".
                    myFilterValue = null;
                    for (int i = 0; i < filterCheckbox.Items.Count; i++)
                    {
                        if (filterCheckbox.Items[i].Selected == true)
                        {
                            dmp += "<li>Filter parameter Values=" + filterCheckbox.Items[i].Value;
                            if (!String.IsNullOrEmpty(myFilterValue))
                            {
                                myFilterValue += "|";
                            }
                            myFilterValue += filterCheckbox.Items[i].Value;
                        }
                    }
                }
                // No control exists for tabs and lists, so an empty tab selection is turned into
                // null here, the same as an empty selection in the list controls.
                if (tabbd || vtabs)
                {
                    if (String.IsNullOrEmpty(myFilterValue))
                    {
                        myFilterValue = null;
                    }
                }
                // An item whose value is the literal "{null}" sends an empty string instead of
                // null.
                if (myFilterValue == "{null}")
                {
                    myFilterValue = "";
                }
                if (!String.IsNullOrEmpty(myFilterValue))
                {
                    myFilterValue = myFilterValue.Replace("¬", "\\");
                }
                myFilterValues[0] = myFilterValue;
                dmp += "<li>Filter parameter Values=" + myFilterValue + "/tabbed=" + tabbd;
                return new ReadOnlyCollection<string>(myFilterValues);
            }
        }

        /// <summary>
        /// AllowsMultipleConnections lets several consumers read this same instance.
        /// </summary>
        [ConnectionProvider("AE Filter", "ITransformableFilterValues", AllowsMultipleConnections = true)]
        public ITransformableFilterValues SetConnectionInterface()
        {
            dmp += "<li>Filter set connection interface";
            return this;
        }
        /// <summary>
        /// Supplies one MyEditor part; its ID is built from this part's ID so each instance gets a
        /// distinct editor ID.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList editorParts = new ArrayList();
            MyEditor uefEditor = new MyEditor();
            uefEditor.ID = this.ID + "_editorPart";
            editorParts.Add(uefEditor);
            return new EditorPartCollection(editorParts);
        }

        /// <summary>
        /// Only records the connection flag, which at this point reflects whether a consumer has
        /// already read ParameterValues.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            dmp += "<li><b>OnLoad</b><br>Filter connected=" + isFilterConnected;
        }

        /// <summary>
        /// Depth-first walk over the management chain below a profile. Each report becomes
        /// "account~display", with the backslash in the account replaced by "¬" so the value can
        /// travel through the tab postback argument. Under Transparent the display names are
        /// instead pipe-joined into myFilterValue.
        /// </summary>
        private void ResolveReports(UserProfile up)
        {
            if (up.GetDirectReports() != null && up.GetDirectReports().Length > 0)
            {
                foreach (UserProfile subup in up.GetDirectReports())
                {
                    string myReport = subup["AccountName"].ToString().Replace("\\", "¬") + "~" + subup.DisplayName;
                    if (trace)
                    {
                        dmp += "<br>- added:" + myReport;
                    }
                    if (trans)
                    {
                        if (!String.IsNullOrEmpty(myFilterValue))
                        {
                            myFilterValue += "|";
                        }
                        myFilterValue += subup.DisplayName;
                    }
                    else
                    {
                        comboValues.Add(myReport);
                        comboCounter.Add(1);
                    }
                    // nbrUsers is shared across the recursion. Once it exceeds maxUsers the
                    // current call returns, and each enclosing call adds at most one more report
                    // before its own check stops it, so the total can end slightly above maxUsers.
                    nbrUsers++;
                    if (nbrUsers > maxUsers)
                    {
                        return;
                    }
                    // Recursing right after adding a report yields manager-then-subtree order.
                    // comboValues is sorted later anyway, but Transparent keeps this order.
                    ResolveReports(subup);
                }
            }
        }

        /// <summary>
        /// Builds everything in one pass: option parsing, preset resolution, profile loading and
        /// control creation. The early returns for errors skip adding the input control and the
        /// label's closing tags.
        /// </summary>
        protected override void CreateChildControls()
        {
            // Disabled by the query string AEdisabled=1 or a title ending in "/disabled". Nothing
            // is built then, and OnPreRender and RenderContents also return at once.
            isDisabled = this.Page.Request.QueryString["AEdisabled"] == "1" || this.Title.EndsWith("/disabled");
            if (isDisabled)
            {
                return;
            }
            AEUPFilterInstanceCounter++;
            dmp += "<li><b>CreateChildControls</b><br>Filter connected=" + isFilterConnected;
            string[] MyOptions;
            string excludes = "";
            string cs = "";
            string empty = "";
            int i;
            // Each entry is split at its first "=" into a case-insensitive name and a
            // case-sensitive value; unknown names are ignored but still traced. An empty Options
            // string yields one empty entry that matches no case.
            MyOptions = _Options.Split('|');

            for (int o = 0; o < MyOptions.Length; o++)
            {
                string MyOption = MyOptions[o];
                string MyOptionValue = "";
                i = MyOption.IndexOf("=");
                // The index test is i > 0, so an entry that starts with "=" is kept whole as the
                // option name, with an empty value.
                if (i > 0)
                {
                    MyOptionValue = MyOption.Substring(i + 1);
                    MyOption = MyOption.Substring(0, i);
                }
                switch (MyOption.ToLower())
                {
                    case "urlfilter":
                        isUrlFilter = MyOptionValue == "1";
                        break;
                    case "maildomain":
                        stripMailDomain = MyOptionValue == "0";
                        break;
                    case "exclude":
                        excludes = MyOptionValue;
                        break;
                    case "wpclass":
                        cs = MyOptionValue;
                        break;
                    case "hideuser":
                        hideUser = MyOptionValue == "1";
                        break;
                    case "trace":
                        trace = MyOptionValue == "1";
                        break;
                    case "maxusers":
                        // int.Parse throws on a non-numeric value, and this loop has no handler,
                        // so the exception leaves CreateChildControls.
                        maxUsers = int.Parse(MyOptionValue);
                        break;
                    case "empty":
                        empty = MyOptionValue;
                        break;
                    case "filter":
                        // The value is split again at its own first "=". For example,
                        // "filter=Office=North" gives property "Office" and value "North".
                        i = MyOptionValue.IndexOf("=");
                        if (i > 0)
                        {
                            inclusionFilterProperty = MyOptionValue.Substring(0, i);
                            inclusionFilterValue = MyOptionValue.Substring(i + 1);
                        }
                        break;
                    case "css":
                        cssStyle = MyOptionValue;
                        break;
                }
                dmp += "<li>Option " + MyOption + "=" + MyOptionValue;
            }
            // Read on every build; OnPreRender relies on it when it builds the license file path.
            SPVersion = SPFarm.Local.BuildVersion.Major;
            if (trace)
            {
                dmp += "<li>SP Version=" + SPVersion;
            }
            if (!String.IsNullOrEmpty(cs))
            {
                this.CssClass = cs;
            }
            else
            {
                this.CssClass = "AEUF";
            }
            // The cookie name is "AEUPFI_" plus up to 16 characters of the web part ID, starting
            // at index 2. A 20-character ID gives len 16 and uses characters 2 to 17. A
            // 10-character ID gives len 8 and uses characters 2 to 9. An ID of two characters or
            // fewer leaves the bare prefix, shared by every such part.
            if (_RememberLastValue)
            {
                cookieName = "AEUPFI_";
                if (!String.IsNullOrEmpty(this.ID))
                {
                    string wid = this.ID;
                    if (trace)
                    {
                        dmp += "<li>WebPartID=" + wid;
                    }
                    int len = 16;
                    if (wid.Length < 18)
                    {
                        len = wid.Length - 2;
                    }
                    if (len > 0)
                    {
                        cookieName += wid.Substring(2, len);
                    }
                }
                if (trace)
                {
                    dmp += "<li>Cookie Name=" + cookieName;
                }
            }
            combo = (_FilterType == FilterTypes.Dropdown);
            radio = (_FilterType == FilterTypes.RadioButtons);
            check = (_FilterType == FilterTypes.Checkboxes);
            tabbd = (_FilterType == FilterTypes.Tabs);
            vtabs = (_FilterType == FilterTypes.List);
            cuser = (_FilterType == FilterTypes.User);
            trans = (_FilterType == FilterTypes.Transparent);
            ppick = (_FilterType == FilterTypes.PeoplePicker);
            string fcss = _FilterCSS;
            // A tab strip with no Filter Box CSS gets a silver background so the white default tab
            // text and borders stay visible.
            if (tabbd && String.IsNullOrEmpty(fcss))
            {
                fcss = "background-color:silver";
            }
            string fccss = _FilterControlCSS;
            string arrow = "";
            string bullet = "";
            // arrow is the highlight colour for the selected tab or list entry: black for tabs, or
            // the text after ";active:" in FilterControlCSS. For example, "padding:3px;active:red"
            // gives red.
            if (tabbd || vtabs)
            {
                if (tabbd)
                {
                    arrow = "black";
                }
                // List entries get a bullet unless the control CSS contains "bullet:none".
                if (vtabs && !fccss.Contains("bullet:none"))
                {
                    bullet = "• ";
                }
                if (String.IsNullOrEmpty(fccss))
                {
                    if (tabbd)
                        fccss = "padding:2px;color:white;width:100px;border-right:3px solid white;text-align:center";
                    else
                        fccss = "padding:3px";
                }
                if (fccss.ToLower().Contains(";active:"))
                {
                    i = fccss.IndexOf(";active:");
                    arrow = fccss.Substring(i + 8);
                }
            }

            string alignment = "left";
            string sep = "</td><td>";
            if (_Layout == Layouts.Rightadjust)
            {
                alignment = "right";
            }
            else if (_Layout == Layouts.Vertical)
            {
                sep = "<br/>";
            }
            // Checkbox lists are tall, so the label cell is top-aligned beside them unless the
            // layout is Vertical.
            if (check == true && _Layout != Layouts.Vertical)
            {
                alignment += " valign=top";
            }

            // The label cell is opened here and closed by the same "</td></tr></table>" at each
            // later exit, and only when Label is non-empty, which keeps the markup balanced.
            string pfx = "<table cellpadding=3 class=AEFilter style='" + fcss + "'><tr><td align=" + alignment + " style='" + _LabelCSS + "'>"
            + _Label + ":&nbsp;" + sep;

            if (!String.IsNullOrEmpty(_Label))
            {
                this.Controls.Add(new LiteralControl(pfx));
            }
            string vtablst = "";
            string myprop = _UserProfileProperty;
            // A "/showcount" suffix enables per-value counts and is stripped from the property
            // spec. "Department/showcount" becomes "Department" with showCount set.
            bool showCount = myprop.EndsWith("/showcount");
            if (showCount)
            {
                i = myprop.IndexOf("/showcount");
                myprop = myprop.Substring(0, i);
            }
            // urlproperty keeps the unresolved property spec for parsing below, while myprop is
            // reused as the preset value in the branches that follow.
            string urlproperty = myprop;
            if (myprop.Contains("{uid}"))
            {
                // Only myprop gets the login name; urlproperty still contains the literal "{uid}".
                myprop = myprop.Replace("{uid}", HttpContext.Current.User.Identity.Name);
            }
            else if (myprop.StartsWith("{"))
            {
                string paramName = myprop.Substring(1, myprop.Length - 2);
                if (trace)
                {
                    dmp += "<li>URL Parameter preset=" + paramName;
                }
                if (HttpContext.Current.Request.QueryString[paramName] != null)
                {
                    myprop = HttpContext.Current.Request.QueryString[paramName];
                }
                else
                {
                    myprop = "";
                }
            }
            else
            {
                // For a dropdown the spec text is not a preset, so it is cleared before the cookie
                // can supply one.
                if (combo)
                {
                    myprop = "";
                }
                if (_RememberLastValue)
                {
                    try
                    {
                        // The cookie's Created entry must parse as a date; if it is missing or
                        // malformed, DateTime.Parse throws, the handler records the message and
                        // the preset from the cookie is not used.
                        var cookie = HttpContext.Current.Request.Cookies[cookieName];
                        if (cookie != null)
                        {
                            DateTime cookieCreated = DateTime.Parse(cookie.Values["Created"]);
                            myprop = cookie.Values["Preset"];
                            if (trace)
                            {
                                dmp += "<li>Cookie Created on=" + cookieCreated;
                                dmp += "<li>Cookie Value=" + myprop;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        dmp += "<li>Cookie Read Error:" + ex.Message;
                    }
                }
            }
            // Tab clicks post back with "AEFilter_<value>". Because isFilterConnected is true only
            // when ParameterValues started this build, the posted tab is read only when a consumer
            // is asking for the value.
            if (this.Page.IsPostBack && isFilterConnected && (tabbd || vtabs))
            {
                if (trace)
                {
                    dmp += "<li>TAB postback..";
                }
                if (!String.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"]))
                {
                    string evarg = HttpContext.Current.Request["__EVENTARGUMENT"];
                    if (trace)
                    {
                        dmp += "eventarg=" + evarg;
                    }
                    if (evarg.StartsWith("AEFilter_"))
                    {
                        myFilterValue = evarg.Substring(9).Replace("¬", "\\");
                    }
                    else if (!String.IsNullOrEmpty(myprop))
                    {
                        myFilterValue = myprop;
                    }
                }
                else
                {
                    myFilterValue = myprop;
                }
                // The unmodified selection is kept for the cookie before a value carrying
                // "/empty=" is cleared for consumers.
                myTabValue = myFilterValue;
                if (myFilterValue.Contains("/empty="))
                {
                    myFilterValue = "";
                }
                if (trace)
                {
                    dmp += ":" + myFilterValue;
                }
            }
            else
            {
                // On a first load or an unconnected request, a literal DefaultValue becomes the
                // value; a braced one is resolved from the profile later.
                if (!_DefaultValue.StartsWith("{"))
                {
                    myFilterValue = _DefaultValue;
                }
            }
            // Reached only for a FilterType value outside the enum, since every member sets one
            // flag; the label table is closed and nothing else is built.
            if ((combo || radio || check || tabbd || vtabs || cuser || trans || ppick) == false)
            {
                if (!String.IsNullOrEmpty(_Label))
                {
                    this.Controls.Add(new LiteralControl("</td></tr></table>"));
                }
                return;
            }
            string ulStyle = "";
            if (_Layout == Layouts.Vertical)
            {
                ulStyle = "margin-top:2px;";
            }
            // Each list control posts back on change, so consumers receive the new selection on
            // the next request.
            if (radio)
            {
                filterRadio = new RadioButtonList();
                filterRadio.CssClass = "UserInput AEFilterDropdown";
                filterRadio.Attributes.Add("style", ulStyle + fccss);
                filterRadio.AutoPostBack = true;
                filterRadio.EnableViewState = true;
                // Everything after "columns:" is parsed as the column count, so it must be the
                // last entry in the control CSS. "color:blue;columns:3" gives 3; anything
                // following the number makes Int32.Parse throw, outside any handler here.
                if (fccss.Contains("columns:"))
                {
                    int p = fccss.IndexOf("columns:");
                    string rptCols = fccss.Substring(p + 8);
                    filterRadio.RepeatColumns = Int32.Parse(rptCols);
                }
            }
            else if (check)
            {
                filterCheckbox = new CheckBoxList();
                filterCheckbox.CssClass = "UserInput AEFilterDropdown";
                filterCheckbox.Attributes.Add("style", ulStyle + fccss);
                filterCheckbox.AutoPostBack = true;
                filterCheckbox.EnableViewState = true;
                if (fccss.Contains("columns:"))
                {
                    int p = fccss.IndexOf("columns:");
                    string rptCols = fccss.Substring(p + 8);
                    filterCheckbox.RepeatColumns = Int32.Parse(rptCols);
                }
            }
            else if (combo)
            {
                filterCombo = new DropDownList();
                filterCombo.CssClass = "UserInput AEFilterDropdown";
                filterCombo.Attributes.Add("style", ulStyle + fccss);
                filterCombo.AutoPostBack = true;
                filterCombo.EnableViewState = true;
            }
            else if (!tabbd && ppick)
            {
                pedi = new PeopleEditor();
                pedi.AllowTypeIn = true;
                pedi.MultiSelect = false;
                pedi.ValidatorEnabled = true;
                pedi.EnableViewState = false;
                pedi.CssClass = "ms-inputuserfield aepeoplepicker";
                pedi.Width = Unit.Pixel(250);
            }
            // Without a property spec no profile is read, and the lists hold nothing beyond what
            // later steps add.
            if (!String.IsNullOrEmpty(urlproperty))
            {
                string fontclr = "";
                // The last "color:" entry of the control CSS is repeated on each tab anchor,
                // because anchor text otherwise takes the link colour. "padding:3px;color:white"
                // gives " style='color:white' ".
                string[] addOns = fccss.Split(';');
                for (int z = 0; z < addOns.Length; z++)
                {
                    if (addOns[z].Trim().StartsWith("color:"))
                    {
                        fontclr = " style='" + addOns[z] + "' ";
                    }
                }
                bool changeable = false;
                // The form "Property\param" reads the preset from query parameter param and sets
                // changeable so the matching item is preselected. "Department\dept" with
                // ?dept=Sales gives property "Department" and preset "Sales". A missing parameter
                // makes ToString throw, which is recorded, and changeable stays false.
                if (urlproperty.Contains("\\"))
                {
                    i = urlproperty.IndexOf("\\");
                    myprop = urlproperty.Substring(i + 1);
                    urlproperty = urlproperty.Substring(0, i);
                    try
                    {
                        myprop = HttpContext.Current.Request.QueryString[myprop].ToString();
                        changeable = true;
                        if (trace)
                        {
                            dmp += "<li>Dropdown Filter QS Preset=" + myprop;
                        }
                    }
                    catch (Exception dex)
                    {
                        dmp += "<li>Dropdown Filter QS Preset Error:" + dex.Message;
                    }
                }

                try
                {
                    string px = urlproperty;
                    string selectedValue = "";
                    bool selected = false;
                    bool addEmpty = false;
                    // A "/empty=" suffix sets the label of the blank entry.
                    // "Department/empty=(All)" gives "(All)".
                    i = px.LastIndexOf("/empty=");
                    if (i > 0)
                    {
                        empty = px.Substring(i + 7);
                        px = px.Substring(0, i);
                    }
                    // A trailing "=text" preselects the item whose display text equals text.
                    // "Department=Sales" gives selectedValue "Sales". LastIndexOf is used, so the
                    // text itself cannot contain "=".
                    selected = px.Contains("=");
                    // A preset from the cookie or URL drives preselection only with
                    // RememberLastValue on; the backslash form uses changeable instead.
                    bool showpresets = !String.IsNullOrEmpty(myprop) && _RememberLastValue;
                    if (selected)
                    {
                        i = px.LastIndexOf("=");
                        selectedValue = px.Substring(i + 1);
                        px = px.Substring(0, i);
                        if (trace)
                        {
                            dmp += "<li>PresetValue=" + selectedValue;
                        }
                    }

                    // "Prop|DispProp" takes item values from Prop and labels from DispProp;
                    // without the second part the value doubles as the label.
                    string[] props = px.Split('|');
                    string userProperty = props[0];
                    string dispProperty = "";
                    if (props.Length > 1)
                    {
                        dispProperty = props[1];
                    }
                    if (trace)
                    {
                        dmp += "<li>Property=" + userProperty;
                    }
                    // For the User type, "Audiences" returns the current user's audience IDs, each
                    // followed by ";", so two audiences give "id1;id2;". No profile is read, and
                    // the method returns before any control is added.
                    if (cuser)
                    {
                        if (userProperty == "Audiences")
                        {
                            if (trace)
                            {
                                dmp += "..get audiences";
                            }
                            currentUser = HttpContext.Current.User.Identity.Name;

                            AudienceManager am = new AudienceManager();

                            ArrayList audIDs = am.GetUserAudienceIDs(false);
                            if (trace)
                            {
                                dmp += ", found=" + audIDs.Count;
                            }
                            foreach (AudienceNameID a in audIDs)
                            {
                                if (trace) dmp += "<br>" + a.AudienceName;
                                if (trace) dmp += "|" + a.AudienceID;
                                myUserValue += a.AudienceID + ";";
                            }
                            myFilterValue = myUserValue;
                            cuserProperty = userProperty;
                            if (!String.IsNullOrEmpty(_Label))
                            {
                                this.Controls.Add(new LiteralControl("</td></tr></table>"));
                            }
                            return;
                        }
                    }
                    // The service context is captured from the live request here, because
                    // HttpContext.Current is cleared inside the elevated block below.
                    SPServiceContext context = null;
                    try
                    {
                        context = SPServiceContext.Current;
                        try
                        {
                            bool directReports = (userProperty == "DirectReports");
                            bool allReports = (userProperty == "AllReports");
                            currentUser = HttpContext.Current.User.Identity.Name;
                            if (currentUser.Contains("|"))
                            {
                                i = currentUser.IndexOf("|");
                                currentUser = currentUser.Substring(i + 1);
                                currentUser = currentUser.Trim();
                            }
                            if (cuser && _DefaultValue.StartsWith("{"))
                            {
                                string qsname = _DefaultValue.Substring(1, _DefaultValue.Length - 2);
                                if (trace)
                                {
                                    dmp += "<li>URL Parameter default value=" + qsname;
                                }
                                if (HttpContext.Current.Request.QueryString[qsname] != null)
                                {
                                    currentUser = HttpContext.Current.Request.QueryString[qsname];
                                }
                            }
                            else if (!String.IsNullOrEmpty(_DefaultValue))
                            {
                                if (directReports || allReports)
                                {
                                    currentUser = _DefaultValue;
                                }
                            }

                            UserProfileManager upman = null;
                            HttpContext saveContext = null;
                            // Inside the elevated delegate, HttpContext.Current is set to null so
                            // UserProfileManager is built from the captured service context alone.
                            // The saved context stays in use for the cache and is restored both
                            // after the work and in the handler.
                            SPSecurity.RunWithElevatedPrivileges(delegate ()
                            {
                                try
                                {
                                    saveContext = HttpContext.Current;
                                    HttpContext.Current = null;
                                    upman = new UserProfileManager(context);
                                    if (trace)
                                    {
                                        dmp += "<li>Host URL=" + upman.MySiteHostUrl;
                                    }
                                    // The cache key depends only on the web part ID, so parts on
                                    // different pages that share an ID also share one cached
                                    // profile list.
                                    string cacheName = "AEUPfilter" + this.ID;
                                    ArrayList bupList = new ArrayList();

                                    // Only the list types read the cache, and only when a list is
                                    // already stored and caching is enabled; the list holds the
                                    // UserProfile objects themselves.
                                    if (!cuser && !trans && saveContext.Cache[cacheName] != null && _CacheDuration != 0)
                                    {
                                        if (trace)
                                        {
                                            dmp += "<li>fetching UP from cache  using " + cacheName;
                                        }
                                        bupList = (ArrayList)saveContext.Cache[cacheName];
                                        if (trace)
                                        {
                                            dmp += "<li>UP fetched from cache..";
                                        }
                                    }
                                    else
                                    {
                                        if (trace) dmp += "<li>getting UP..";
                                        // The User and report paths work from one profile and
                                        // never touch bupList, so the list-building loop further
                                        // down adds nothing for them.
                                        if (cuser || directReports || allReports)
                                        {
                                            if (trace)
                                            {
                                                dmp += currentUser;
                                            }
                                            // If the account has no profile, this throws and the
                                            // handler below records a "User Profile Error".
                                            UserProfile up = upman.GetUserProfile(currentUser);
                                            if (allReports)
                                            {
                                                ResolveReports(up);
                                            }
                                            else if (directReports)
                                            {
                                                // With no direct reports, myFilterValue keeps this
                                                // fixed string, so consumers receive a non-empty
                                                // value that matches no account.
                                                myFilterValue = "$!xy?";

                                                if (up.GetDirectReports() != null && up.GetDirectReports().Length > 0)
                                                {
                                                    myFilterValue = "";
                                                    foreach (UserProfile subup in up.GetDirectReports())
                                                    {
                                                        // This is the same entry format as ResolveReports,
                                                        // but it covers one level only and ignores maxUsers.
                                                        string myReport = subup["AccountName"].ToString().Replace("\\", "¬") + "~" + subup.DisplayName;
                                                        if (trace)
                                                        {
                                                            dmp += "<br>- added:" + myReport;
                                                        }
                                                        if (trans)
                                                        {
                                                            if (!String.IsNullOrEmpty(myFilterValue))
                                                            {
                                                                myFilterValue += "|";
                                                            }
                                                            myFilterValue += subup.DisplayName;
                                                        }
                                                        else
                                                        {
                                                            comboValues.Add(myReport);
                                                            comboCounter.Add(1);
                                                        }
                                                        nbrUsers++;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Several properties may be listed with ";", and
                                                // their values are joined with ";" in the same
                                                // order. "Department;Office" might give
                                                // "Sales;North"; a property without a value
                                                // contributes empty text.
                                                string[] props1 = userProperty.Split(';');
                                                for (int p1 = 0; p1 < props1.Length; p1++)
                                                {
                                                    string tVal = "";
                                                    if (up[props1[p1]].Value != null)
                                                    {
                                                        tVal = up[props1[p1]].ToString();
                                                    }
                                                    if (trace)
                                                    {
                                                        dmp += "=" + tVal;
                                                    }
                                                    if (stripMailDomain) // remove everything after @
                                                    {
                                                        int len = tVal.IndexOf("@");
                                                        // The index test is len > 0, so a value that starts
                                                        // with "@" is kept whole.
                                                        if (len > 0)
                                                        {
                                                            tVal = tVal.Substring(0, len);
                                                        }
                                                    }
                                                    if (p1 > 0)
                                                    {
                                                        myFilterValue += ";";
                                                    }
                                                    myFilterValue += tVal;
                                                }
                                                myUserValue = myFilterValue;
                                                cuserProperty = userProperty;
                                                // Setting nbrUsers to 1 suppresses the "No User
                                                // Profiles found" note for a single resolved
                                                // profile.
                                                nbrUsers = 1;
                                            }
                                        }
                                        else // standard filter properties
                                        {
                                            if (trace)
                                            {
                                                dmp += "all profiles";
                                            }
                                            // Enumerates every profile in the store into memory,
                                            // which can be costly for a large store; this is the
                                            // cost that CacheDuration avoids.
                                            IEnumerator enumerator = upman.GetEnumerator();

                                            enumerator.Reset();
                                            while (enumerator.MoveNext())
                                            {
                                                bupList.Add(enumerator.Current);
                                            }

                                            if (_CacheDuration > 0)
                                            {
                                                // An absolute expiry of CacheDuration minutes with
                                                // no sliding window, since TimeSpan.Zero is the
                                                // no-sliding value, so the list is refreshed at most
                                                // once per interval.
                                                saveContext.Cache.Insert(cacheName, bupList, null, DateTime.Now.AddMinutes(_CacheDuration), TimeSpan.Zero);
                                                if (trace)
                                                {
                                                    dmp += "<li>UP added to cache using " + cacheName;
                                                }
                                            }
                                        }
                                    }
                                    // A braced DefaultValue reads that property from the current
                                    // user's profile as the preselected display text and forces
                                    // selected on, overriding a "=text" preset. "{Department}" for
                                    // a user in Sales preselects "Sales".
                                    if (_DefaultValue.StartsWith("{"))
                                    {
                                        string tVal = _DefaultValue.Substring(1).Replace("}", "");
                                        if (trace)
                                        {
                                            dmp += "<li>DefaultProperty:" + tVal + " for " + currentUser;
                                        }
                                        UserProfile up = upman.GetUserProfile(currentUser);
                                        if (up[tVal].Value != null)
                                        {
                                            selectedValue = up[tVal].ToString();
                                        }
                                        if (trace)
                                        {
                                            dmp += "=" + selectedValue;
                                        }
                                        selected = true;
                                    }

                                    // Builds the distinct "value~display" entries. Multivalued
                                    // properties add each value as its own label, and that branch
                                    // skips the exclude list, the inclusion filter, the display
                                    // property and the counting.
                                    if (cuser == false)
                                    {
                                        string[] excl = excludes.Split(';');
                                        foreach (UserProfile up in bupList)
                                        {
                                            nbrUsers++;
                                            bool add = true;
                                            try
                                            {
                                                if (up[userProperty].Value != null)
                                                {
                                                    if (up[userProperty].Property.IsMultivalued)
                                                    {
                                                        UserProfileValueCollection uv = up[userProperty];
                                                        foreach (object oval in uv)
                                                        {
                                                            string sVal = oval.ToString();
                                                            sVal = sVal + "~" + sVal;
                                                            // A combined string of just "~" comes from an empty
                                                            // value, and such values are skipped.
                                                            if (!comboValues.Contains(sVal) && sVal != "~")
                                                            {
                                                                if (trace)
                                                                {
                                                                    dmp += "<br>- multivalue added to Combo:" + sVal;
                                                                }
                                                                comboValues.Add(sVal);
                                                                comboCounter.Add(1);
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {

                                                        string sVal = up[userProperty].ToString();
                                                        // Exclusion is a substring test against each
                                                        // ";"-separated entry: "Temp;Test" drops any value
                                                        // containing either word. An empty entry, such as
                                                        // one left by a trailing ";", matches every value.
                                                        if ((String.IsNullOrEmpty(excludes) == false))
                                                        {
                                                            for (int l = 0; l < excl.Length; l++)
                                                            {
                                                                if (trace)
                                                                {
                                                                    dmp += "<br>- exclude " + up.DisplayName + ":" + sVal + "=" + excl[l];
                                                                }
                                                                if (sVal.Contains(excl[l]))
                                                                {
                                                                    if (trace)
                                                                    {
                                                                        dmp += " ..excluding";
                                                                    }
                                                                    add = false;
                                                                    break;
                                                                }
                                                            }

                                                        }

                                                        // With an inclusion filter set, a profile is kept
                                                        // only if its filter property is present and equal,
                                                        // case-sensitively, to the configured value.
                                                        if (add && !String.IsNullOrEmpty(inclusionFilterProperty))
                                                        {
                                                            add = false;
                                                            if (up[inclusionFilterProperty].Value != null)
                                                            {
                                                                if (trace)
                                                                {
                                                                    dmp += "<br>- include ";
                                                                }
                                                                string iif = up[inclusionFilterProperty].ToString();
                                                                if (trace)
                                                                {
                                                                    dmp += iif + "=" + inclusionFilterValue;
                                                                }
                                                                if (iif == inclusionFilterValue)
                                                                {
                                                                    add = true;
                                                                }
                                                                // The backslash-to-"¬" substitution for the value
                                                                // happens only inside this inclusion branch.
                                                                sVal = sVal.Replace("\\", "¬");
                                                            }
                                                        }

                                                        if (add)
                                                        {
                                                            string dVal = sVal;
                                                            if (!String.IsNullOrEmpty(dispProperty))
                                                            {
                                                                dVal = up[dispProperty].ToString();
                                                            }
                                                            sVal = sVal + "~" + dVal;
                                                            // Duplicates are detected on the whole
                                                            // "value~display" string. With showCount on, a
                                                            // duplicate instead raises the counter at the same
                                                            // index, so three Sales profiles give "Sales~Sales"
                                                            // with count 3.
                                                            if (!comboValues.Contains(sVal) && sVal != "~")
                                                            {
                                                                if (trace)
                                                                {
                                                                    dmp += "<br>- added to Combo:" + sVal;
                                                                }
                                                                comboValues.Add(sVal);
                                                                comboCounter.Add(1);
                                                            }
                                                            else
                                                            {
                                                                if (showCount)
                                                                {
                                                                    int k = comboValues.IndexOf(sVal);
                                                                    comboCounter[k] = (int)comboCounter[k] + 1;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                lit += "<br>User Profile Property <b>" + userProperty + "</b>: " + ex.Message;
                                                if (trace)
                                                {
                                                    dmp += "<li>" + ex.StackTrace;
                                                }
                                            }
                                        }

                                    }
                                    // The request context must be back in place before any later
                                    // code uses HttpContext.Current.
                                    HttpContext.Current = saveContext;
                                    if (trace)
                                    {
                                        dmp += "<li>Users found=" + nbrUsers;
                                    }
                                    if (nbrUsers == 0 && !trans)
                                    {
                                        lit += "No User Profiles found";
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (HttpContext.Current == null && saveContext != null)
                                        HttpContext.Current = saveContext;
                                    lit += "<br>User Profile Error: " + ex.Message;
                                    if (trace)
                                    {
                                        dmp += "<li>" + ex.StackTrace;
                                    }
                                }
                            });

                        }
                        catch (Exception ex)
                        {
                            // These handlers return before any control or closing tag is added,
                            // leaving only the error text to render.
                            lit += "<br>Error retrieving User Profile: " + ex.Message;
                            return;
                        }
                    }
                    catch (Exception sex)
                    {
                        lit += "<br>Unable to connect to User Profile Store: " + sex.Message;
                        return;
                    }

                    // Appends "¬count" to each entry. Dropdown and tab labels later turn it into
                    // "Sales (3)"; radio and checkbox labels keep the raw form.
                    if (showCount)
                    {
                        for (int ix = 0; ix < comboValues.Count; ix++)
                        {
                            comboValues[ix] = comboValues[ix] + "¬" + comboCounter[ix];
                        }
                    }
                    if ((cuser || trans) == false)
                    {
                        // Every entry begins with its value, so the sort orders by value, not by
                        // label, and labels from a separate display property follow their values'
                        // order.
                        comboValues.Sort();
                        // The blank entry is added unless empty is "top"; addEmpty then shifts
                        // each list index below by one. A blank tab posts an empty value.
                        if (empty != "top")
                        {
                            addEmpty = true;
                            if (radio)
                            {
                                filterRadio.Items.Add(new ListItem(empty, ""));
                            }
                            else if (check)
                            {
                                filterCheckbox.Items.Add(new ListItem(empty, ""));
                            }
                            else if (combo)
                            {
                                filterCombo.Items.Add(new ListItem(empty, ""));
                            }
                            else if (tabbd)
                            {
                                string evform = " ONCLICK=\"javascript:__doPostBack('__Page', 'AEFilter_');javascript:return false;\"";
                                vtablst += "<td class=AEFilterTab style='cursor:pointer;" + fccss + "'" + evform + "><a id='aeFilterTabId' " + fontclr + evform + " href='#'>" + empty + "</a></td>";
                            }
                            else if (vtabs)
                            {
                                string evform = " ONCLICK=\"javascript:__doPostBack('__Page', 'AEFilter_');javascript:return false;\"";
                                vtablst += "<tr><td class=AEFilterTab style='cursor:pointer;" + fccss + "'" + evform + ">" + bullet + "<a id='aeFilterTabId' " + fontclr + evform + " href='#'>" + empty + "</a></td></tr>";
                            }
                        }
                        // Lets only the first matching item be preselected. Marking a second item
                        // in a DropDownList would make it fail at render, since it allows one
                        // selection.
                        bool valueMarked = false;
                        for (int j = 0; j < comboValues.Count; j++)
                        {
                            string sval = comboValues[j].ToString();
                            // The split is at the first "~": the value is before it and the label,
                            // possibly with "¬count", is after it.
                            i = sval.IndexOf("~");
                            string dval = sval.Substring(i + 1);
                            string ss = sval.Substring(0, i);
                            // HtmlAttributeEncode keeps the ¦ that OnPreRender looks for in the item text
                            if (radio)
                            {
                                filterRadio.Items.Add(new ListItem(HttpUtility.HtmlAttributeEncode(dval), ss));
                            }
                            else if (check)
                            {
                                filterCheckbox.Items.Add(new ListItem(HttpUtility.HtmlAttributeEncode(dval), ss));
                            }
                            else if (combo)
                            {
                                if (showCount)
                                {
                                    dval = dval.Replace("¬", " (") + ")";
                                }
                                filterCombo.Items.Add(new ListItem(dval, ss));
                            }
                            else if (tabbd || vtabs)
                            {
                                if (showCount)
                                {
                                    dval = dval.Replace("¬", " (") + ")";
                                }
                                // The value sits inside a JavaScript string inside a double-quoted
                                // attribute, so it is JavaScript-encoded first and
                                // attribute-encoded second. The tab postback branch earlier reads
                                // it back from __EVENTARGUMENT.
                                string evform = " ONCLICK=\"javascript:__doPostBack('__Page', 'AEFilter_" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(ss)) + "');javascript:return false;\"";
                                string uufccss = fccss;
                                // On a connected postback, the highlighted tab is the one whose
                                // value, with "¬" turned back into a backslash, equals the posted
                                // value.
                                if (this.Page.IsPostBack && isFilterConnected)
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>xmit=" + ss + "|filter=" + myFilterValue;
                                    }
                                    if (ss.Replace("¬", "\\") == myFilterValue)
                                    {
                                        uufccss += ";background-color:" + arrow;
                                        valueMarked = true;
                                    }
                                }
                                else if (selected && dval == selectedValue || (showpresets || changeable) && ss == myprop)
                                {
                                    uufccss += ";background-color:" + arrow;
                                    valueMarked = true;
                                    myFilterValue = ss;
                                }
                                uufccss += ";cursor:pointer";
                                if (vtabs)
                                {
                                    vtablst += "<tr>";
                                }
                                // The label is HTML-encoded here because the tabs are emitted as
                                // raw markup rather than through a control.
                                vtablst += "<td class=AEFilterTab style='" + uufccss + "' " + evform + ">" + bullet + "<a id='aeFilterTabId' " + fontclr + evform + " href='#'>" + HttpUtility.HtmlEncode(dval) + "</a></td>";
                                if (vtabs)
                                {
                                    vtablst += "</tr>";
                                }
                            }
                            // Only list controls act in this block. Tabs have already marked their
                            // match, and the index shift keeps the blank entry from taking the
                            // selection.
                            if (valueMarked == false)
                            {
                                int list_index = j;
                                if (addEmpty)
                                {
                                    list_index++;
                                }
                                if (selected && dval == selectedValue)
                                {
                                    if (trace)
                                    {
                                        dmp += "<li>Combo Preset=" + selectedValue;
                                    }
                                    if (radio)
                                    {
                                        filterRadio.Items[list_index].Selected = true;
                                    }
                                    else if (check)
                                    {
                                        filterCheckbox.Items[list_index].Selected = true;
                                    }
                                    else if (combo)
                                    {
                                        filterCombo.Items[list_index].Selected = true;
                                    }
                                    valueMarked = true;
                                }
                                else if (showpresets || changeable)
                                {
                                    if (ss == myprop)
                                    {
                                        if (radio)
                                        {
                                            filterRadio.Items[list_index].Selected = true;
                                        }
                                        else if (check)
                                        {
                                            filterCheckbox.Items[list_index].Selected = true;
                                        }
                                        else if (combo)
                                        {
                                            filterCombo.Items[list_index].Selected = true;
                                        }
                                        valueMarked = true;
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception exp)
                {
                    lit += "<br>Dropdown Filter Error:" + exp.Message;
                    dmp += "<li>" + exp.StackTrace;
                }
            }
            // Only the chosen control is added. Tabs become one table row of cells and lists one
            // row per entry, while User and Transparent add nothing.
            if (radio)
            {
                this.Controls.Add(filterRadio);
            }
            else if (check)
            {
                this.Controls.Add(filterCheckbox);
            }
            else if (combo)
            {
                this.Controls.Add(filterCombo);
            }
            else if (ppick)
            {
                this.Controls.Add(pedi);
            }
            else if (tabbd)
            {
                this.Controls.Add(new LiteralControl("<table style='" + fcss + "'><tr>" + vtablst + "</tr></table>"));
            }
            else if (vtabs)
            {
                this.Controls.Add(new LiteralControl("<table style='" + fcss + "'>" + vtablst + "</table>"));
            }
            if (!String.IsNullOrEmpty(_Label))
            {
                this.Controls.Add(new LiteralControl("</td></tr></table>"));
            }
        }

        /// <summary>
        /// Runs after any consumer has read ParameterValues, so isFilterConnected is final here.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            if (isDisabled)
            {
                return;
            }
            if (trace)
            {
                dmp += "<li><b>OnPreRender</b><br>Filter Provider Connected=" + isFilterConnected;
                dmp += "<br>Filter Receiver=" + (myProvider != null);
            }
            // The AEtrace query values 1, 2 and 3 stop processing at successive stages: here
            // before the license and pruning, before the cookie, and before anything is rendered.
            if (HttpContext.Current.Request.QueryString["AEtrace"] == "1")
            {
                return;
            }
            bool isWPManagerDefined = false;
            bool isEditorZone = false;
            try
            {
                WebPartManager wpMgr = WebPartManager.GetCurrentWebPartManager(this.Page);
                if (wpMgr != null)
                {
                    isWPManagerDefined = true;
                    if (wpMgr.DisplayMode == WebPartManager.EditDisplayMode)
                    {
                        isEditorZone = true;
                    }
                }
                if (trace)
                {
                    dmp += "<li>wpEditor=" + isEditorZone;
                }
            }
            catch (Exception ex)
            {
                lit += "<br>Web Part Manager:" + ex.Message;
            }
            // The install date is stamped on the first render. It is saved only when a
            // WebPartManager exists to mark personalization dirty; otherwise the stamp is lost and
            // set again next time.
            if (InstallDate == DateTime.MinValue)
            {
                InstallDate = DateTime.Now;
                if (isWPManagerDefined)
                {
                    SetPersonalizationDirty();
                }
            }
            int lvl = 0;
            // PREFER Web Part Property over Web.Config
            string mylicenseKey = _LicenseKey;

            if (String.IsNullOrEmpty(mylicenseKey))
            {
                mylicenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEUF"];
            }

            if (String.IsNullOrEmpty(mylicenseKey))
            {
                mylicenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
            }

            if (String.IsNullOrEmpty(mylicenseKey))
            {
                // try file
                try
                {
                    String layoutDir;
                    // The mapped layouts path has its "\14" segment swapped for the running
                    // version, the last segment is dropped, and the feature file path is appended.
                    // On version 15, "...\14\TEMPLATE\LAYOUTS" becomes
                    // "...\15\TEMPLATE\Features\AEUPFilterWebpart\License.txt".
                    layoutDir = HttpContext.Current.Server.MapPath("~" + "\\_layouts");

                    int pos;
                    if (SPVersion == 15)
                    {
                        layoutDir = layoutDir.Replace("\\14", "\\15");
                    }
                    else if (SPVersion == 16)
                    {
                        layoutDir = layoutDir.Replace("\\14", "\\16");
                    }
                    if (trace)
                    {
                        dmp += "<li>Feature Folder=" + layoutDir;
                    }
                    pos = layoutDir.LastIndexOf("\\");
                    string licenseFilepath = layoutDir.Substring(0, pos) + "\\Features\\AEUPFilterWebpart\\License.txt";
                    if (trace)
                    {
                        dmp += "<li>LicFile=" + licenseFilepath;
                    }
                    System.IO.StreamReader myFile = new System.IO.StreamReader(licenseFilepath);
                    mylicenseKey = myFile.ReadToEnd();
                    if (trace)
                    {
                        dmp += "<li>LicKey=[" + (String.IsNullOrEmpty(mylicenseKey) ? "" : "***") + "]";
                    }
                    myFile.Close();
                }
                catch (Exception ex)
                {
                    if (trace)
                    {
                        dmp += "<li>License File Read Error:" + ex.Message;
                    }
                }
            }
            // With no key from any source, the part runs as a 30-day evaluation counted from
            // InstallDate; within that window lvl becomes 4, and afterwards lvl stays 0.
            if (String.IsNullOrEmpty(mylicenseKey))
            {
                TimeSpan span = DateTime.Now - _InstallDate;
                if (span.Days > 30)
                {
                    lic = "30 day Evaluation period has expired!";
                }
                else
                {
                    lvl = 4;
                    licenseInfo = "30 day Evaluation period: " + (30 - span.Days) + " days left";
                }
            }
            else
            {
                // The key is split on "-". It is accepted only with a recognised prefix, numeric
                // fields and a check field equal to a sum of those fields modulo a constant. A
                // field is then compared with the days elapsed since a fixed base day, and one
                // value of another field marks an evaluation copy.
                try
                {
                    licenseInfo = "";
                    // The invalid-key message stays unless every check passes. A malformed key
                    // with too few parts or non-numeric fields ends in the handler instead.
                    lic = "Invalid License Key";
                    string[] licenseParts;
                    licenseParts = mylicenseKey.Split('-');
                    if ((licenseParts[0] == "AEUF" && (licenseParts[1] == "2" || licenseParts[1] == "3")) || licenseParts[0] == "AEWB")
                    {
                        int p1 = Int32.Parse(licenseParts[2]);
                        int p2 = Int32.Parse(licenseParts[3]);
                        int p3 = Int32.Parse(licenseParts[4]);

                        int p5 = ((int)licenseParts[0][2] - 64) * 1000 + (int)licenseParts[0][3] - 64;
                        int p4 = (p1 + p2 + p3 + p5) % 999;
                        if (licenseParts[0] == "AEWB")
                        {
                            p4 = (p1 + p2) % 99;
                        }
                        if (p4 == Int32.Parse(licenseParts[5]))
                        {
                            DateTime baseDay = new DateTime(1951, 10, 17);
                            TimeSpan span = DateTime.Now - baseDay;
                            int days = span.Days;
                            if (days <= p2)
                            {
                                lic = "";
                                lvl = 4;
                                if (p3 == 11)
                                {
                                    lic = "Evaluation copy:" + (p2 - days) + " days left";
                                }
                            }
                            else
                            {
                                lic = "Trial License has expired!";
                            }
                        }
                    }
                }
                catch
                {
                    lic = "<br>License Key Error";
                }
            }
            // Any state that left lvl at 0, whether expired, invalid or unreadable, appends the
            // evaluation banner to the license text.
            if (lvl == 0)
            {
                lic += "<br><b><a href='http://www.vendor.example/apps/page.asp?Q=5819'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2022 <a href='http://www.vendor.example'>EXAMPLE SOFTWARE VENDOR</a>)";
            }
            // Pruning for a field connection. Item text "label¦key" is cut back to the label, and
            // when a field value has arrived, items whose key differs are removed. Walking
            // backwards keeps RemoveAt from shifting items not yet visited.
            if (null != myProvider)
            {
                if (trace)
                {
                    dmp += "<li>OnPreRender..Filter Receiver Connected=" + myField;
                }
                if ((combo || radio || check) == true)
                {
                    int K = 0;
                    if (radio)
                    {
                        K = filterRadio.Items.Count;
                    }
                    else if (check)
                    {
                        K = filterCheckbox.Items.Count;
                    }
                    else if (combo)
                    {
                        K = filterCombo.Items.Count;
                    }

                    for (int i = K - 1; i >= 0; i--)
                    {
                        try
                        {
                            string txt = "";
                            if (radio)
                            {
                                txt = filterRadio.Items[i].Text;
                            }
                            else if (check)
                            {
                                txt = filterCheckbox.Items[i].Text;
                            }
                            else if (combo)
                            {
                                txt = filterCombo.Items[i].Text;
                            }
                            if (trace)
                            {
                                dmp += "<li>Filter Cleanup=" + txt;
                            }
                            int j = txt.IndexOf("¦");
                            if (j > 0)
                            {
                                string filterKey = txt.Substring(j + 1);
                                string filterValue = txt.Substring(0, j);
                                if (radio)
                                {
                                    filterRadio.Items[i].Text = filterValue;
                                }
                                else if (check)
                                {
                                    filterCheckbox.Items[i].Text = filterValue;
                                }
                                else if (combo)
                                {
                                    filterCombo.Items[i].Text = filterValue;
                                }
                                if (!String.IsNullOrEmpty(myField) && filterKey != myField)
                                {
                                    if (radio)
                                    {
                                        filterRadio.Items.RemoveAt(i);
                                    }
                                    else if (check)
                                    {
                                        filterCheckbox.Items.RemoveAt(i);
                                    }
                                    else if (combo)
                                    {
                                        filterCombo.Items.RemoveAt(i);
                                    }
                                }
                            }
                            else if (!String.IsNullOrEmpty(txt))
                            {
                                if (radio)
                                {
                                    filterRadio.Items.RemoveAt(i);
                                }
                                else if (check)
                                {
                                    filterCheckbox.Items.RemoveAt(i);
                                }
                                else if (combo)
                                {
                                    filterCombo.Items.RemoveAt(i);
                                }
                            }
                        }
                        catch (Exception jex)
                        {
                            lit += "<br>Filter Receiver Error:" + jex.Message;
                        }
                    }
                    if (trace)
                    {
                        if (radio)
                        {
                            dmp += "<li>Filter Receiver Item Count=" + filterRadio.Items.Count;
                        }
                        else if (check)
                        {
                            dmp += "<li>Filter Receiver Item Count=" + filterCheckbox.Items.Count;
                        }
                        else if (combo)
                        {
                            dmp += "<li>Filter Receiver Item Count=" + filterCombo.Items.Count;
                        }
                    }
                    // When pruning leaves exactly one item, it is selected and becomes the filter
                    // value. A remaining blank entry with empty text counts as an item, so this
                    // only happens without one.
                    if (radio)
                    {
                        if (filterRadio.Items.Count == 1)
                        {
                            filterRadio.SelectedIndex = 0;
                            myFilterValue = filterRadio.SelectedValue;
                        }
                        if (trace)
                        {
                            dmp += "<li>Filter Receiver Selected Value=" + filterRadio.SelectedValue;
                        }
                    }
                    else if (check)
                    {
                        if (filterCheckbox.Items.Count == 1)
                        {
                            filterCheckbox.SelectedIndex = 0;
                            myFilterValue = filterCheckbox.SelectedValue;
                        }
                        if (trace)
                        {
                            dmp += "<li>Filter Receiver Selected Value=" + filterCheckbox.SelectedValue;
                        }
                    }
                    else if (combo)
                    {
                        if (filterCombo.Items.Count == 1)
                        {
                            filterCombo.SelectedIndex = 0;
                            myFilterValue = filterCombo.SelectedValue;
                        }
                        if (trace)
                        {
                            dmp += "<li>Filter Receiver Selected Value=" + filterCombo.SelectedValue;
                        }
                    }
                }
            }

            if (HttpContext.Current.Request.QueryString["AEtrace"] == "2")
            {
                return;
            }

            // The cookie is written only once a consumer has read the value during this request.
            // For a checkbox list SelectedValue returns the first checked value, and for the
            // picker and Transparent types pv stays empty.
            if (isFilterConnected)
            {
                try
                {
                    string pv = "";
                    if (combo)
                    {
                        pv = filterCombo.SelectedValue;
                    }
                    else if (radio)
                    {
                        pv = filterRadio.SelectedValue;
                    }
                    else if (check)
                    {
                        pv = filterCheckbox.SelectedValue;
                    }
                    else if (tabbd)
                    {
                        pv = myTabValue;
                    }
                    else if (vtabs)
                    {
                        pv = myTabValue;
                    }
                    else if (cuser)
                    {
                        pv = myUserValue;
                    }
                    if (_RememberLastValue)
                    {
                        if (trace)
                        {
                            dmp += "<li>Setting Cookie " + cookieName + "=" + pv;
                        }
                        var cookie = new HttpCookie(cookieName);
                        cookie.Values["Preset"] = pv;
                        // Created is stored as text because CreateChildControls parses it back
                        // with DateTime.Parse; the cookie lasts 100 days.
                        cookie.Values["Created"] = DateTime.Now.AddSeconds(5).ToString();
                        cookie.Expires = DateTime.Now.AddDays(100);
                        HttpContext.Current.Response.Cookies.Add(cookie);
                    }
                }
                catch (Exception ex)
                {
                    lit += "<br>Filter PreRender Error:" + ex.Message;
                }
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            if (trace)
            {
                dmp += "<li><b>Render</b>";
            }
            if (isDisabled)
            {
                return;
            }
            // Renders nothing at all, not even the trace, for the third AEtrace stage.
            if (HttpContext.Current.Request.QueryString["AEtrace"] == "3")
            {
                return;
            }
            // The child controls are built here if no earlier stage has built them.
            EnsureChildControls();
            RenderChildren(writer);

            // On a first load, a URL that does not begin its query with "?property=" is redirected
            // to the same address with the query replaced by "?property=value". For example,
            // "page.aspx?x=1" with Department and Sales becomes "page.aspx?Department=Sales". The
            // parameter is matched only at the start of the query, so other parameters are
            // dropped.
            if (isUrlFilter)
            {
                if (!this.Page.IsPostBack)
                {
                    if (trace)
                    {
                        dmp += "<li>Redirect check..";
                    }
                    string curl = HttpContext.Current.Request.Url.AbsoluteUri;
                    if (!curl.Contains("?" + cuserProperty + "="))
                    {
                        if (curl.Contains("?"))
                        {
                            curl = curl.Remove(curl.IndexOf("?"));
                        }
                        curl += "?" + cuserProperty + "=" + HttpUtility.UrlEncode(myUserValue);
                        HttpContext.Current.Response.Redirect(curl);
                    }
                }
            }
            // The User type shows the account and its value, HTML-encoded, unless the option
            // hideuser=1 is set.
            if (cuser && !hideUser)
            {
                lit += HttpUtility.HtmlEncode(currentUser + ":" + myUserValue);
            }
            // lit and lic are written as raw markup after the controls, followed by the css option
            // in a style element and the trace list.
            writer.Write(lit);
            writer.Write(lic);
            if (!String.IsNullOrEmpty(cssStyle))
            {
                writer.Write("<style>" + cssStyle + "</style>");
            }
            if (trace)
            {
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
            }
        }
    }
}
