/*
 * Tests drive the filter web part end to end: each builds a query string, hands it to one shared
 * Host, which runs Default.aspx in-process and returns the rendered HTML, then checks the markup
 * or scrapes it. Consumer extracts what the connected consumer paragraph shows, and Options
 * flattens the dropdown into value=text pairs. Clicks and posted fields are simulated by putting
 * __EVENTTARGET, __EVENTARGUMENT and control names in the query, which ASP.NET treats as a
 * postback on a GET.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Example;
using Xunit;

namespace AEUPFilter.Tests
{
    // Drives the web part through the example host page on the sample store in example/App_Data,
    // signed in as contoso\alice (example/web.config).
    public class FilterTests
    {
        /// <summary>
        /// The path climbs four levels from the test binaries' folder to example; being static, the
        /// host's application domain starts once and every test reuses it.
        /// </summary>
        private static readonly Host host = Host.Create(Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "example")));

        private static string Get(string query)
        {
            return host.Get(query);
        }

        // What the connected web part received.
        private static string Consumer(string page)
        {
            // On no match, Groups[1].Value is empty, so a missing paragraph yields "". The greedy
            // capture stops at the last "</p>" on that line, and HtmlDecode turns entities such as
            // &amp; back into characters.
            return WebUtility.HtmlDecode(Regex.Match(page, "<p id=\"consumer\">AE Filter Value = (.*)</p>").Groups[1].Value);
        }

        // The dropdown's entries, value=text.
        private static string Options(string page)
        {
            // The optional selected attribute keeps the chosen entry matching; for example, an
            // option with value "Sales" and text "Sales" becomes "Sales=Sales", and a blank entry
            // becomes "=".
            return String.Join(",", Regex.Matches(page, "<option (?:selected=\"selected\" )?value=\"([^\"]*)\">([^<]*)<").Cast<Match>().Select(m => m.Groups[1].Value + "=" + m.Groups[2].Value));
        }

        [Fact]
        public void DropdownListsDistinctSortedValuesAndHandsOnTheChoice()
        {
            // The leading "=" is the blank entry; the rest is each distinct value once, sorted.
            Assert.Equal("=,Engineering=Engineering,Marketing=Marketing,Sales=Sales", Options(Get("FilterType=Dropdown&UserProfileProperty=Department")));
            // Without FilterType this is still a dropdown; with two properties joined by '|', the
            // first becomes the value and the second the text, ordered by value and then text.
            Assert.Equal("=,Engineering=Basel,Engineering=Zurich,Marketing=Geneva,Marketing=Zurich,Sales=Basel,Sales=Zurich", Options(Get("UserProfileProperty=Department|Office")));
            // filter$ctl00 is the dropdown's UniqueID, so the field named after it carries the
            // choice.
            string page = Get("UserProfileProperty=Department&__EVENTTARGET=filter$ctl00&filter$ctl00=Sales");
            Assert.Contains("<option selected=\"selected\" value=\"Sales\">", page);
            Assert.Equal("Sales", Consumer(page));
        }

        [Fact]
        public void RadioButtonsAndCheckboxesHandOnTheChoices()
        {
            string page = Get("FilterType=RadioButtons&UserProfileProperty=Department&__EVENTTARGET=filter$ctl00&filter$ctl00=Marketing");
            Assert.Contains("type=\"radio\" name=\"filter$ctl00\" value=\"Marketing\" checked=\"checked\"", page);
            Assert.Equal("Marketing", Consumer(page));
            // Checkbox items are named filter$ctl00$ plus their index; the two checked ones reach
            // the consumer joined by '|', and %23 decodes to '#'.
            page = Get("FilterType=Checkboxes&UserProfileProperty=Skills&__EVENTTARGET=filter$ctl00$1&filter$ctl00$1=C%23&filter$ctl00$4=Negotiation");
            Assert.Equal("C#|Negotiation", Consumer(page));
            // The posted choice replaces DefaultValue rather than adding to it.
            Assert.Equal("C#", Consumer(Get("FilterType=Checkboxes&UserProfileProperty=Skills&DefaultValue=Design&__EVENTTARGET=filter$ctl00$1&filter$ctl00$1=C%23")));
            Assert.Contains("<label for=\"filter_ctl00_2\">Head of Sales &amp; Service</label>", Get("FilterType=RadioButtons&UserProfileProperty=Title"));
            Assert.Contains("<label for=\"filter_ctl00_2\">Head of Sales &amp; Service</label>", Get("FilterType=Checkboxes&UserProfileProperty=Title"));
        }

        [Fact]
        public void TabAndListClicksHandOnTheirValueAndMarkTheirTab()
        {
            // Tabs post back to __Page with AEFilter_ plus the value, and only the clicked tab
            // gets the black background.
            string page = Get("FilterType=Tabs&UserProfileProperty=Office&__EVENTTARGET=__Page&__EVENTARGUMENT=AEFilter_Geneva");
            Assert.Equal("Geneva", Consumer(page));
            Assert.Single(Regex.Matches(page, "background-color:black"));
            Assert.Contains("background-color:black;cursor:pointer'  ONCLICK=\"javascript:__doPostBack('__Page', 'AEFilter_Geneva')", page);
            // active:yellow replaces the black highlight; %C2%AC is the UTF-8 '¬' that stands for
            // the backslash in account names, and the consumer gets the backslash back.
            page = Get("FilterType=List&UserProfileProperty=AllReports&FilterControlCSS=padding:3px;active:yellow&__EVENTTARGET=__Page&__EVENTARGUMENT=AEFilter_contoso%C2%ACbob");
            Assert.Equal("contoso\\bob", Consumer(page));
            Assert.Contains("background-color:yellow;cursor:pointer'  ONCLICK=\"javascript:__doPostBack('__Page', 'AEFilter_contoso¬bob')", page);
            page = Get("FilterType=Tabs&UserProfileProperty=Title");
            Assert.Contains("'AEFilter_Director\\u0027s Assistant')", page);
            Assert.Contains(" href='#'>Head of Sales &amp; Service</a>", page);
            Assert.Contains("'AEFilter_contoso\\\\alice')", Get("FilterType=Tabs&UserProfileProperty=Manager"));
        }

        [Fact]
        public void UserShowsAndSendsTheSignedInUsersValue()
        {
            string page = Get("FilterType=User&UserProfileProperty=WorkEmail");
            Assert.Contains("contoso\\alice:alice@contoso.com<p", page);
            Assert.Contains("contoso\\alice:Head of Sales &amp; Service<p", Get("FilterType=User&UserProfileProperty=Title"));
            // urlfilter=1 adds a link whose query carries the property name and URL-encoded value:
            // spaces as '+', '&' as %26.
            Assert.Contains("?Title=Head+of+Sales+%26+Service", Get("FilterType=User&UserProfileProperty=Title&Options=urlfilter=1"));
            Assert.Equal("alice@contoso.com", Consumer(page));
            // maildomain=0 cuts the address at '@'.
            Assert.Equal("alice", Consumer(Get("FilterType=User&UserProfileProperty=WorkEmail&Options=maildomain=0")));
            page = Get("FilterType=User&UserProfileProperty=Department&Options=hideuser=1");
            Assert.DoesNotContain("alice:", page);
            Assert.Equal("Sales", Consumer(page));
            // Multivalued audiences send only their ids, each followed by ';'.
            Assert.Equal("5f0c9a52-3c1e-4c6e-9d4b-1a2b3c4d5e01;5f0c9a52-3c1e-4c6e-9d4b-1a2b3c4d5e02;", Consumer(Get("FilterType=User&UserProfileProperty=Audiences")));
        }

        [Fact]
        public void ReportsAreListedOrSent()
        {
            // Values are account names with '¬' for the backslash; texts are display names.
            Assert.Equal("=,contoso¬bob=Bob Brown,contoso¬carol=Carol Chen", Options(Get("UserProfileProperty=DirectReports")));
            // DefaultValue names the account whose reports are listed instead of the signed-in
            // one.
            Assert.Equal("=,contoso¬frank=Frank Fischer", Options(Get("UserProfileProperty=DirectReports&DefaultValue=contoso\\erin")));
            // One more account appears than for DirectReports, so AllReports reaches below the
            // direct reports.
            Assert.Equal("=,contoso¬bob=Bob Brown,contoso¬carol=Carol Chen,contoso¬dave=Dave Diaz", Options(Get("UserProfileProperty=AllReports")));
            // Transparent hands on the display names joined by '|'.
            Assert.Equal("Bob Brown|Carol Chen", Consumer(Get("FilterType=Transparent&UserProfileProperty=DirectReports")));
            Assert.Equal("Bob Brown|Carol Chen|Dave Diaz", Consumer(Get("FilterType=Transparent&UserProfileProperty=AllReports")));
        }

        [Fact]
        public void PeoplePickerHandsOnTheTypedAccount()
        {
            Assert.Equal("contoso\\carol", Consumer(Get("FilterType=PeoplePicker&UserProfileProperty=AccountName&__EVENTTARGET=filter$ctl00&filter$ctl00=contoso\\carol")));
        }

        [Fact]
        public void OptionsNarrowCountAndPresetTheValues()
        {
            // "/showcount" appends each value's count; exclude with the partial text "Mark"
            // removes Marketing.
            Assert.Equal("=,Engineering=Engineering (2),Sales=Sales (2)", Options(Get("UserProfileProperty=Department/showcount&Options=exclude=Mark")));
            // Options are separated by '|': filter keeps only profiles with that Department, and
            // empty sets the blank entry's text.
            Assert.Equal("=(all),Basel=Basel,Zurich=Zurich", Options(Get("UserProfileProperty=Office&Options=filter=Department=Sales|empty=(all)")));
            // "=Marketing" presets the selection, which reaches the consumer without any postback.
            string page = Get("UserProfileProperty=Department=Marketing");
            Assert.Contains("<option selected=\"selected\" value=\"Marketing\">", page);
            Assert.Equal("Marketing", Consumer(page));
            // A braced name is replaced by the signed-in user's own value of that property.
            Assert.Equal("Sales", Consumer(Get("UserProfileProperty=Department&DefaultValue={Department}")));
            Assert.Contains("<option selected=\"selected\" value=\"contoso\\alice\">", Get("UserProfileProperty=Manager&DefaultValue={AccountName}"));
            // With AccountName in the query, the User filter reports that account's value instead.
            Assert.Equal("bob@contoso.com", Consumer(Get("FilterType=User&UserProfileProperty=WorkEmail&DefaultValue={AccountName}&AccountName=contoso\\bob")));
        }

        [Fact]
        public void DisabledRendersNothingAndTraceShowsTheSteps()
        {
            Assert.DoesNotContain("<select", Get("UserProfileProperty=Department&AEdisabled=1"));
            // A title ending in "/disabled" suppresses rendering like AEdisabled=1.
            Assert.DoesNotContain("<select", Get("UserProfileProperty=Department&Title=Sales/disabled"));
            Assert.Contains("<li><b>CreateChildControls</b>", Get("UserProfileProperty=Department&Options=trace=1"));
        }

        [Fact]
        public void ToolPaneShowsTheEditorPart()
        {
            string page = Get("UserProfileProperty=Department&edit=1");
            Assert.Contains("<div id=\"filter_editorPart\">", page);
            Assert.Contains("AE User Profile Filter Web Part", page);
        }

        [Fact]
        public void ProfileErrorsAreReportedOnThePage()
        {
            // Profile errors are written into the page instead of failing the request.
            Assert.Contains("User Profile Property <b>Nonexistent</b>: Property not defined: Nonexistent", Get("UserProfileProperty=Nonexistent"));
            Assert.Contains("User Profile Error: User profile not found: contoso\\nobody", Get("UserProfileProperty=DirectReports&DefaultValue=contoso\\nobody"));
            // An account without reports yields the message rather than an empty list.
            Assert.Contains("No User Profiles found", Get("UserProfileProperty=DirectReports&DefaultValue=contoso\\frank"));
        }
    }
}
