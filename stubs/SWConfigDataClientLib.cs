// Stand-in for the client library of the PBX's configuration data service (CDS), a server that
// can't be had here. It keeps the server's data in one XML file, named by the environment
// variable IPPBX_CDS_STORE (a sample: stubs/cds-store.xml), and signs nobody in: any credentials
// pass. Only the members that the program calls.
namespace SWConfigDataClientLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml.Serialization;

    using SWConfigDataClientLib.Proxies;
    using SWConfigDataClientLib.Proxies.Admin;
    using SWConfigDataClientLib.Proxies.PortBundle;

    using SWConfigDataSharedLib.Exceptions;

    public enum ValueLists
    {
        All
    }

    /// <summary>
    /// Value lists by name; each maps a key to its ValueItem.
    /// </summary>
    public class ValueListCollection : Dictionary<string, Hashtable>
    {
    }

    public class ValueItem
    {
        [XmlAttribute("id")]
        public int KeyInt { get; set; }

        [XmlAttribute("name")]
        public string Text { get; set; }
    }

    /// <summary>
    /// Entry point to the server.
    /// </summary>
    public class LibManager : IDisposable
    {
        private CdsStore store;

        public string Username { get; set; }

        public string Password { get; set; }

        public SProxyObject.AuthenticationMode AuthenticationMode { get; set; }

        public SProxyObject.BaseProtocol BaseProtocol { get; set; }

        public string WSBaseUrl { get; set; }

        /// <summary>
        /// Gets the server's data, read from the store file on the first call.
        /// </summary>
        internal CdsStore Store
        {
            get
            {
                if (this.store == null)
                {
                    this.store = CdsStore.Load(this.WSBaseUrl);
                }

                return this.store;
            }
        }

        public PortBundleEnum GetPortBundleEnum()
        {
            return new PortBundleEnum(this);
        }

        public AdminFacade GetAdminFacade()
        {
            return new AdminFacade(this);
        }

        public void Dispose()
        {
            this.store = null;
        }
    }

    /// <summary>
    /// The server's data as the store file holds it.
    /// </summary>
    [XmlRoot("CDS")]
    public class CdsStore
    {
        [XmlElement("User")]
        public List<ValueItem> Users = new List<ValueItem>();

        [XmlElement("Group")]
        public List<ValueItem> Groups = new List<ValueItem>();

        [XmlElement("Location")]
        public List<ValueItem> Locations = new List<ValueItem>();

        [XmlElement("TrunkGroup")]
        public List<ValueItem> TrunkGroups = new List<ValueItem>();

        [XmlElement("RoutedNumber")]
        public RoutedNumberEntryCollection RoutedNumbers = new RoutedNumberEntryCollection();

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(CdsStore));

        private static string FileName
        {
            get { return Environment.GetEnvironmentVariable("IPPBX_CDS_STORE"); }
        }

        internal static CdsStore Load(string server)
        {
            try
            {
                using (FileStream file = File.OpenRead(FileName))
                {
                    return (CdsStore)Serializer.Deserialize(file);
                }
            }
            catch (Exception ex)
            {
                throw new SBaseException("Server '" + server + "' not reachable: its store '" + FileName + "' (IPPBX_CDS_STORE) can't be read. " + ex.Message, ex);
            }
        }

        internal static string Name(List<ValueItem> items, int id)
        {
            ValueItem item = items.Find(i => i.KeyInt == id);
            return id == 0 || item == null ? null : item.Text;
        }

        internal void Save()
        {
            using (FileStream file = File.Create(FileName))
            {
                Serializer.Serialize(file, this);
            }
        }
    }
}

namespace SWConfigDataClientLib.Proxies
{
    public class SProxyObject
    {
        public enum AuthenticationMode
        {
            None,
            Anonymous,
            Basic
        }

        public enum BaseProtocol
        {
            HTTP,
            HTTPS
        }
    }
}

namespace SWConfigDataClientLib.Proxies.Admin
{
    using System.Collections.Generic;
    using System.Linq;

    using SWConfigDataClientLib.Proxies.PortBundle;

    public class AdminFacade
    {
        private readonly LibManager manager;

        internal AdminFacade(LibManager manager)
        {
            this.manager = manager;
        }

        public RoutingTableAdminView1PrimaryCollection GetRoutingTableAdminView1()
        {
            return new RoutingTableAdminView1PrimaryCollection(this.manager);
        }
    }

    /// <summary>
    /// The routing table view: the routed numbers with the names of their trunk group and
    /// restrictions.
    /// </summary>
    public class RoutingTableAdminView1PrimaryCollection
    {
        private readonly LibManager manager;

        internal RoutingTableAdminView1PrimaryCollection(LibManager manager)
        {
            this.manager = manager;
        }

        public RoutingTableAdminView1EntrySortableCollection CreateSortableFilterCollection()
        {
            CdsStore store = this.manager.Store;
            RoutingTableAdminView1EntrySortableCollection entries = new RoutingTableAdminView1EntrySortableCollection();
            entries.AddRange(store.RoutedNumbers.Select(e => new RoutingTableAdminView1Entry(e, store)));
            return entries;
        }
    }

    public class RoutingTableAdminView1EntrySortableCollection : List<RoutingTableAdminView1Entry>
    {
        public enum SortableAttributes
        {
            PrefixPriority
        }

        /// <summary>
        /// Orders by Prefix, then by Priority.
        /// </summary>
        public void Sort(SortableAttributes attributes)
        {
            List<RoutingTableAdminView1Entry> sorted = this.OrderBy(e => e.Prefix, System.StringComparer.Ordinal).ThenBy(e => e.Priority).ToList();
            this.Clear();
            this.AddRange(sorted);
        }
    }

    public class RoutingTableAdminView1Entry
    {
        internal RoutingTableAdminView1Entry(RoutedNumberEntry entry, CdsStore store)
        {
            this.RoutedNumbersEntryID = entry.RoutedNumbersEntryID;
            this.PortBundleName = CdsStore.Name(store.TrunkGroups, entry.PortBundleID);
            this.UserRestrictionName = CdsStore.Name(store.Users, entry.UserRestriction);
            this.GroupRestrictionName = CdsStore.Name(store.Groups, entry.GroupRestriction);
            this.LocationRestrictionName = CdsStore.Name(store.Locations, entry.LocationRestriction);
            this.Prefix = entry.Prefix;
            this.NumberFilter = entry.NumberFilter;
            this.SourceNumberRestriction = entry.SourceNumberRestriction;
            this.Priority = entry.Priority;
            this.Retries = entry.Retries;
            this.Enabled = entry.Enabled;
            this.GrantAccess = entry.GrantAccess;
            foreach (TimeSliceEntry slice in entry.TimeSliceEntryCollection)
            {
                this.DayOfWeek |= (int)slice.DayOfWeek;
            }

            if (entry.TimeSliceEntryCollection.Count > 0)
            {
                this.StartMinOfDay = entry.TimeSliceEntryCollection[0].StartMinOfDay;
                this.EndMinOfDay = entry.TimeSliceEntryCollection[0].EndMinOfDay;
            }
        }

        public int RoutedNumbersEntryID { get; private set; }

        public string PortBundleName { get; private set; }

        public string UserRestrictionName { get; private set; }

        public string GroupRestrictionName { get; private set; }

        public string LocationRestrictionName { get; private set; }

        public bool IsUserRestrictionNameNull
        {
            get { return this.UserRestrictionName == null; }
        }

        public bool IsGroupRestrictionNameNull
        {
            get { return this.GroupRestrictionName == null; }
        }

        public bool IsLocationRestrictionNameNull
        {
            get { return this.LocationRestrictionName == null; }
        }

        public string Prefix { get; private set; }

        public string NumberFilter { get; private set; }

        public string SourceNumberRestriction { get; private set; }

        public short Priority { get; private set; }

        public short Retries { get; private set; }

        public bool Enabled { get; private set; }

        public bool GrantAccess { get; private set; }

        public int DayOfWeek { get; private set; }

        public short StartMinOfDay { get; private set; }

        public short EndMinOfDay { get; private set; }
    }
}

namespace SWConfigDataClientLib.Proxies.PortBundle
{
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Serialization;

    using SWConfigDataSharedLib;
    using SWConfigDataSharedLib.Base;

    /// <summary>
    /// Trunk groups and the routed numbers that use them.
    /// </summary>
    public class PortBundleEnum
    {
        private readonly LibManager manager;

        internal PortBundleEnum(LibManager manager)
        {
            this.manager = manager;
        }

        public ValueListCollection getValueLists(ValueLists lists)
        {
            CdsStore store = this.manager.Store;
            ValueListCollection collection = new ValueListCollection();
            collection.Add("UserID", ValueList(store.Users));
            collection.Add("GroupID", ValueList(store.Groups));
            collection.Add("LocationID", ValueList(store.Locations));
            collection.Add("PortBundleID", ValueList(store.TrunkGroups));
            return collection;
        }

        /// <summary>
        /// Stores each entry under a new id.
        /// </summary>
        public void AddRoutedNumbers(RoutedNumberEntryCollection entries)
        {
            CdsStore store = this.manager.Store;
            int id = store.RoutedNumbers.Select(e => e.RoutedNumbersEntryID).DefaultIfEmpty(0).Max();
            foreach (RoutedNumberEntry entry in entries)
            {
                entry.RoutedNumbersEntryID = ++id;
                store.RoutedNumbers.Add(entry);
            }

            store.Save();
        }

        /// <summary>
        /// The ids of the routed numbers whose Description starts with the text.
        /// </summary>
        public SIntList GetRoutedNumbersIDsByDescription(string text)
        {
            SIntList ids = new SIntList(0);
            ids.AddRange(this.manager.Store.RoutedNumbers
                .Where(e => e.Description != null && e.Description.StartsWith(text, System.StringComparison.Ordinal))
                .Select(e => e.RoutedNumbersEntryID));
            return ids;
        }

        public void DeleteRoutedNumbers(SIntList ids)
        {
            CdsStore store = this.manager.Store;
            store.RoutedNumbers.RemoveAll(e => ids.Contains(e.RoutedNumbersEntryID));
            store.Save();
        }

        private static Hashtable ValueList(List<ValueItem> items)
        {
            Hashtable list = new Hashtable();
            items.ForEach(item => list.Add(item.KeyInt, item));
            return list;
        }
    }

    public class RoutedNumberEntryCollection : List<RoutedNumberEntry>
    {
    }

    /// <summary>
    /// A routing record. A restriction of 0 is none.
    /// </summary>
    public class RoutedNumberEntry
    {
        [XmlAttribute]
        public int RoutedNumbersEntryID { get; set; }

        [XmlAttribute]
        public string Description { get; set; }

        [XmlAttribute]
        public int PortBundleID { get; set; }

        [XmlAttribute]
        public string Prefix { get; set; }

        [XmlAttribute]
        public string NumberFilter { get; set; }

        [XmlAttribute]
        public short Priority { get; set; }

        [XmlAttribute]
        public bool Enabled { get; set; }

        [XmlAttribute]
        public bool GrantAccess { get; set; }

        [XmlAttribute]
        public short Retries { get; set; }

        [XmlAttribute]
        public bool NoFurtherRetries { get; set; }

        [XmlAttribute]
        public string SourceNumberRestriction { get; set; }

        [XmlAttribute]
        public int UserRestriction { get; set; }

        [XmlAttribute]
        public int GroupRestriction { get; set; }

        [XmlAttribute]
        public int LocationRestriction { get; set; }

        [XmlElement("TimeSlice")]
        public TimeSliceEntryCollection TimeSliceEntryCollection { get; } = new TimeSliceEntryCollection();

        public void SetGroupRestrictionNull()
        {
            this.GroupRestriction = 0;
        }

        public void SetLocationRestrictionNull()
        {
            this.LocationRestriction = 0;
        }
    }

    public class TimeSliceEntryCollection : List<TimeSliceEntry>
    {
    }

    /// <summary>
    /// The minutes of one day of the week in which a routing record applies; the end is
    /// exclusive.
    /// </summary>
    public class TimeSliceEntry
    {
        [XmlAttribute]
        public SDayOfWeek DayOfWeek { get; set; }

        [XmlAttribute]
        public short StartMinOfDay { get; set; }

        [XmlAttribute]
        public short EndMinOfDay { get; set; }

        /// <summary>
        /// The whole day.
        /// </summary>
        public void SetDefaultValues()
        {
            this.StartMinOfDay = 0;
            this.EndMinOfDay = 1440;
        }
    }
}

// Namespaces of the location and user enumerators, which the program names but whose members it
// doesn't call.
namespace SWConfigDataClientLib.Proxies.EnumLoc
{
}

namespace SWConfigDataClientLib.Proxies.EnumUsr
{
}
