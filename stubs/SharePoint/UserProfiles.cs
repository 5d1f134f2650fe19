// Stand-in for SharePoint Server's user profile and audience services, which cannot be had here.
// The profiles are read from an XML file: one UserProfile element a profile, each attribute a property
// (AccountName, PreferredName, Manager, ...); a value holding several entries separated by ';' is multivalued,
// and a property is defined when any profile has it.
using System;
using System.Collections;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using Microsoft.Office.Server.UserProfiles;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server
{
    public static class ProfileStore
    {
        // The file named by the host's appSettings key "UserProfileStore", relative to the application's root.
        public static XElement Read()
        {
            return XElement.Load(Path.Combine(HttpRuntime.AppDomainAppPath, ConfigurationManager.AppSettings["UserProfileStore"]));
        }
    }
}

namespace Microsoft.Office.Server.UserProfiles
{
    public class UserProfileManager : IEnumerable
    {
        private readonly XElement store;

        public UserProfileManager(SPServiceContext context)
        {
            store = ProfileStore.Read();
        }

        public string MySiteHostUrl
        {
            get { return (string)store.Attribute("MySiteHostUrl"); }
        }

        public IEnumerator GetEnumerator()
        {
            return new ArrayList(store.Elements("UserProfile").Select(e => new UserProfile(e)).ToArray()).GetEnumerator();
        }

        public UserProfile GetUserProfile(string accountName)
        {
            foreach (UserProfile profile in this)
            {
                if (String.Equals(profile["AccountName"].ToString(), accountName, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
            }
            throw new ArgumentException("User profile not found: " + accountName);
        }
    }

    public class UserProfile
    {
        private readonly XElement element;

        public UserProfile(XElement element)
        {
            this.element = element;
        }

        public string DisplayName
        {
            get { return this["PreferredName"].ToString(); }
        }

        // A property that no profile in the store has is not defined, as SharePoint throws for it.
        public UserProfileValueCollection this[string propertyName]
        {
            get
            {
                if (!element.Parent.Elements("UserProfile").Any(e => e.Attribute(propertyName) != null))
                {
                    throw new ArgumentException("Property not defined: " + propertyName);
                }
                return new UserProfileValueCollection((string)element.Attribute(propertyName));
            }
        }

        // The profiles whose manager this account is.
        public UserProfile[] GetDirectReports()
        {
            string accountName = this["AccountName"].ToString();
            return element.Parent.Elements("UserProfile").Select(e => new UserProfile(e))
                .Where(p => String.Equals(p["Manager"].ToString(), accountName, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    public class UserProfileValueCollection : IEnumerable
    {
        private readonly string[] values;

        public UserProfileValueCollection(string text)
        {
            values = String.IsNullOrEmpty(text) ? new string[0] : text.Split(';').Select(v => v.Trim()).ToArray();
        }

        // The first value, or null where the profile lacks the property.
        public object Value
        {
            get { return values.Length == 0 ? null : values[0]; }
        }

        public Property Property
        {
            get { return new Property(values.Length > 1); }
        }

        public IEnumerator GetEnumerator()
        {
            return values.GetEnumerator();
        }

        public override string ToString()
        {
            return String.Join(";", values);
        }
    }

    public class Property
    {
        public Property(bool isMultivalued)
        {
            IsMultivalued = isMultivalued;
        }

        public bool IsMultivalued { get; private set; }
    }
}

namespace Microsoft.Office.Server.Audience
{
    public class AudienceManager
    {
        // The audiences of the signed-in user: the profile's property Audiences, entries of the form name=id.
        public ArrayList GetUserAudienceIDs(bool needAudienceName)
        {
            string accountName = HttpContext.Current.User.Identity.Name;
            accountName = accountName.Substring(accountName.IndexOf('|') + 1);
            ArrayList audiences = new ArrayList();
            foreach (string entry in new UserProfileManager(SPServiceContext.Current).GetUserProfile(accountName)["Audiences"])
            {
                int i = entry.IndexOf('=');
                audiences.Add(new AudienceNameID(entry.Substring(0, i), entry.Substring(i + 1)));
            }
            return audiences;
        }
    }

    public class AudienceNameID
    {
        public AudienceNameID(string audienceName, string audienceID)
        {
            AudienceName = audienceName;
            AudienceID = audienceID;
        }

        public string AudienceName { get; private set; }

        public string AudienceID { get; private set; }
    }
}
