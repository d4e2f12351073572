using System;

namespace IpPbxImportRR
{
    using System.Collections;
    using System.Collections.Generic;

    using SWConfigDataClientLib;
    using SWConfigDataClientLib.Proxies;
    using SWConfigDataClientLib.Proxies.Admin;
    using SWConfigDataClientLib.Proxies.PortBundle;

    /// <summary>
    /// Encapsulation of a number of common activities sought by CDS clients.
    /// </summary>
    internal class CDSTools : IDisposable
    {
        private bool cdsConnected;

        /// <summary>
        /// CDS library manager.
        /// </summary>
        private LibManager libManager;

        /// <summary>
        /// Library entry point for trunk group operations.
        /// </summary>
        private PortBundleEnum trunkGroupEnum;

        /// <summary>
        /// Library entry point for routing table operations.
        /// </summary>
        private RoutingTableAdminView1PrimaryCollection routingTableView;

        /// <summary>
        /// Look up table of user names to user IDs.
        /// </summary>
        private Dictionary<string, int> userNames;

        /// <summary>
        /// Look up table of group names to group IDs.
        /// </summary>
        private Dictionary<string, int> groupNames;

        /// <summary>
        /// Look up table of location names to location IDs.
        /// </summary>
        private Dictionary<string, int> locationNames;

        /// <summary>
        /// Look up table of trunk group names to trunk group IDs.
        /// </summary>
        private Dictionary<string, int> trunkGroupNames;

        /// <summary>
        /// Look up table of user IDs to user names.
        /// </summary>
        private Dictionary<int, string> userIDs;

        /// <summary>
        /// Look up table of group IDs to group names.
        /// </summary>
        private Dictionary<int, string> groupIDs;

        /// <summary>
        /// Look up table of location IDs to location names.
        /// </summary>
        private Dictionary<int, string> locationIDs;

        /// <summary>
        /// Look up table of trunk group IDs to trunk group names.
        /// </summary>
        private Dictionary<int, string> trunkGroupIDs;

        /// <summary>
        /// Specify whether the underlying resources are already disposed.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Gets the enumerator object for accessing trunk group definitions.
        /// </summary>
        public PortBundleEnum TrunkGroupEnum
        {
            get
            {
                // Created on first access from the current LibManager, so ConnectToCDS must have
                // created one first.
                if (this.trunkGroupEnum == null)
                {
                    this.trunkGroupEnum = this.libManager.GetPortBundleEnum();
                }

                return this.trunkGroupEnum;
            }
        }

        /// <summary>
        /// Gets the routing table view.
        /// </summary>
        public RoutingTableAdminView1PrimaryCollection RoutingTableView
        {
            get
            {
                // Null until ConnectToCDS has finished.
                return this.routingTableView;
            }
        }

        #region Disposal

        /// <summary>
        /// Dispose of managed resources
        /// </summary>
        /// <param name="disposing">Dispose flag</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Dispose of managed resources.
                    this.trunkGroupEnum = null;
                    this.userIDs = null;
                    this.userNames = null;
                    this.groupIDs = null;
                    this.groupNames = null;
                    this.locationIDs = null;
                    this.locationNames = null;
                    // LibManager may still be null if ConnectToCDS never ran.
                    if (this.libManager != null)
                    {
                        this.libManager.Dispose();
                    }

                    this.libManager = null;
                }
            }

            // Set on every call, so repeated Dispose calls do nothing further.
            this.disposed = true;
        }

        /// <summary>
        /// Dispose of resources
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region CDS Communication

        /// <summary>
        /// Format a connection to CDS
        /// </summary>
        /// <param name="servername">System address</param>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        internal void ConnectToCDS(string servername, string username, string password)
        {
            // A second call returns at once, so new server or credential arguments are ignored and
            // the lookup tables are not reloaded until DisconnectFromCDS has run.
            if (this.cdsConnected)
            {
                return;
            }

            if (this.libManager == null)
            {
                this.libManager = new LibManager();
            }

            // A non-empty username selects Basic authentication. Without one, the mode is None
            // when there is also no server name and Anonymous when a server name is given.
            if (!string.IsNullOrEmpty(username))
            {
                // The server receives the account name with this prefix, e.g. "admin" is sent as
                // "ippbx:admin".
                this.libManager.Username = "ippbx:" + username;
                this.libManager.Password = password;
                this.libManager.AuthenticationMode = SProxyObject.AuthenticationMode.Basic;
            }
            else if (string.IsNullOrEmpty(servername))
            {
                this.libManager.AuthenticationMode = SProxyObject.AuthenticationMode.None;
            }
            else
            {
                this.libManager.AuthenticationMode = SProxyObject.AuthenticationMode.Anonymous;
            }

            // Credentials go only over an encrypted connection.
            this.libManager.BaseProtocol = this.libManager.AuthenticationMode == SProxyObject.AuthenticationMode.Basic
                ? SProxyObject.BaseProtocol.HTTPS
                : SProxyObject.BaseProtocol.HTTP;

            // Only null falls back to the local address; an empty string is passed through as the
            // base URL.
            if (servername != null)
            {
                this.libManager.WSBaseUrl = servername;
            }
            else
            {
                this.libManager.WSBaseUrl = "127.0.0.1";
            }

            // This must follow the LibManager settings above, because the getter creates the
            // enumerator from the configured LibManager.
            PortBundleEnum trunkGrpEnum = this.TrunkGroupEnum;

            ValueListCollection vlc = trunkGrpEnum.getValueLists(ValueLists.All);
            this.userNames = new Dictionary<string, int>();
            this.userIDs = new Dictionary<int, string>();
            foreach (DictionaryEntry de in vlc["UserID"])
            {
                ValueItem item = (ValueItem)de.Value;
                // Keys are upper-cased so name lookups ignore case. Add throws on a duplicate key,
                // so two names differing only in case (e.g. "Sales" and "SALES") or a repeated ID
                // aborts the connection.
                this.userNames.Add(item.Text.ToUpperInvariant(), item.KeyInt);
                this.userIDs.Add(item.KeyInt, item.Text);
            }

            this.groupNames = new Dictionary<string, int>();
            this.groupIDs = new Dictionary<int, string>();
            foreach (DictionaryEntry de in vlc["GroupID"])
            {
                ValueItem item = (ValueItem)de.Value;
                this.groupNames.Add(item.Text.ToUpperInvariant(), item.KeyInt);
                this.groupIDs.Add(item.KeyInt, item.Text);
            }

            this.locationNames = new Dictionary<string, int>();
            this.locationIDs = new Dictionary<int, string>();
            foreach (DictionaryEntry de in vlc["LocationID"])
            {
                ValueItem item = (ValueItem)de.Value;
                this.locationNames.Add(item.Text.ToUpperInvariant(), item.KeyInt);
                this.locationIDs.Add(item.KeyInt, item.Text);
            }

            // do this for trunk groups
            this.trunkGroupNames = new Dictionary<string, int>();
            this.trunkGroupIDs = new Dictionary<int, string>();
            foreach (DictionaryEntry de in vlc["PortBundleID"])
            {
                ValueItem item = (ValueItem)de.Value;
                this.trunkGroupNames.Add(item.Text.ToUpperInvariant(), item.KeyInt);
                this.trunkGroupIDs.Add(item.KeyInt, item.Text);
            }

            AdminFacade facade = this.libManager.GetAdminFacade();
            this.routingTableView = facade.GetRoutingTableAdminView1();

            // This is set only after every table and the view are loaded. If any step throws, the
            // flag stays false and a later call reloads everything.
            this.cdsConnected = true;
        }

        /// <summary>
        /// Disconnect from CDS
        /// </summary>
        /// <returns>Flag value</returns>
        internal bool DisconnectFromCDS()
        {
            // Returns false when there was no connection, true when one was dropped.
            if (!this.cdsConnected)
            {
                return false;
            }

            // Dropping these references makes the next ConnectToCDS create a new LibManager and
            // enumerator. The lookup tables keep their contents until they are rebuilt.
            if (this.trunkGroupEnum != null)
            {
                this.trunkGroupEnum = null;
            }

            if (this.libManager != null)
            {
                this.libManager.Dispose();
                this.libManager = null;
            }

            this.cdsConnected = false;
            return true;
        }
        #endregion

        #region Helper Methods

        /// <summary>
        /// Returns 0 when the name is unknown. Matching ignores case. A null name or a call before
        /// ConnectToCDS throws.
        /// </summary>
        internal int LookupUserID(string name)
        {
            string sname = name.ToUpperInvariant();
            if (this.userNames.ContainsKey(sname))
            {
                return this.userNames[sname];
            }

            return 0;
        }

        internal int LookupGroupID(string name)
        {
            string sname = name.ToUpperInvariant();
            if (this.groupNames.ContainsKey(sname))
            {
                return this.groupNames[sname];
            }

            return 0;
        }

        internal int LookupLocationID(string name)
        {
            string sname = name.ToUpperInvariant();
            if (this.locationNames.ContainsKey(sname))
            {
                return this.locationNames[sname];
            }

            return 0;
        }

        internal int LookupTrunkGroupID(string name)
        {
            string sname = name.ToUpperInvariant();
            if (this.trunkGroupNames.ContainsKey(sname))
            {
                return this.trunkGroupNames[sname];
            }

            return 0;
        }

        /// <summary>
        /// Returns an empty string when the ID is unknown, otherwise the name in its original case.
        /// Requires a prior ConnectToCDS.
        /// </summary>
        internal string LookupUserName(int id)
        {
            if (this.userIDs.ContainsKey(id))
            {
                return this.userIDs[id];
            }

            return string.Empty;
        }

        internal string LookupGroupName(int id)
        {
            if (this.groupIDs.ContainsKey(id))
            {
                return this.groupIDs[id];
            }

            return string.Empty;
        }

        internal string LookupLocationName(int id)
        {
            if (this.locationIDs.ContainsKey(id))
            {
                return this.locationIDs[id];
            }

            return string.Empty;
        }

        internal string LookupTrunkGroupName(int id)
        {
            if (this.trunkGroupIDs.ContainsKey(id))
            {
                return this.trunkGroupIDs[id];
            }

            return string.Empty;
        }
        #endregion
    }
}
