/*
 * Wraps SQL Server access for an application. Connect or ConnectSA fills a connection-string
 * template from the host, instance and database properties, with the host name resolved to its
 * first address by DomainNameSystem, then probes it with CheckDBConnection and raises the
 * connected or failed event. Every later query opens its own SqlConnection from the stored string,
 * so no connection stays open between calls. Settings are read from and written to the
 * softwareSettings, userSettings and softwareSettingsBinary tables, keyed by item, host name and
 * user name. Write failures never throw; they reach callers only through DBParseError. A separate
 * in-memory list holds lower-cased permission names.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace SQL
{
    public delegate void ConnectedEventHandler(object sender, EventArgs e);
    public delegate void ConnectionFailedEventHandler(object sender, EventArgs e);

    /// <summary>
    /// Carries a failed command's details to DBParseError subscribers. The setters are internal, so
    /// only code in this assembly fills it in.
    /// </summary>
    public class DBQueryEventArgs : EventArgs
    {
        public string SQLCommand { get; internal set; }
        public bool Successful { get; internal set; }
        public string Server { get; internal set; }
        public string Database { get; internal set; }
        public string Exception { get; internal set; }

        public DBQueryEventArgs(string command, bool successful, string server, string database, string exception)
        {
            this.SQLCommand = command;
            this.Successful = successful;
            this.Server = server;
            this.Database = database;
            this.Exception = exception;
        }
    }
    public class SQLUniversal
    {
        #region Private, Public
        /// <summary>
        /// Connect and ConnectSA replace the #IP#, #INSTANCE#, #DATABASE# and #PWD# markers in
        /// these templates with real values. The main template logs into the configured database
        /// with a fixed SQL login. The other two open Master, one with Windows authentication and
        /// one as sa. Each template sets a 5-second connect timeout.
        /// </summary>
        private const string C_serverConnectionMain = "Data Source=#IP#\\#INSTANCE#; Initial Catalog=#DATABASE#; User ID=teldelor_system;Password=YOUR_PASSWORD_HERE; Connection Timeout=5";
        private const string C_serverConnectionInitialTrusted = "Data Source=#IP#\\#INSTANCE#; Initial Catalog=Master; Trusted_Connection=true; Connection Timeout=5";
        private const string C_serverConnectionInitialSA = "Data Source=#IP#\\#INSTANCE#; Initial Catalog=Master; User ID=sa; Password=#PWD#;Connection Timeout=5";

        /// <summary>
        /// Connect and ConnectSA do nothing unless the caller passes a token equal to this value.
        /// </summary>
        private const string C_connectToken = "YOUR_CONNECT_TOKEN_HERE";

        /// <summary>
        /// These are the backing events that are actually invoked. Subscribers arrive through the
        /// public DBConnected and DBFailedConnecting accessors, which also record each handler in a
        /// list.
        /// </summary>
        private event ConnectedEventHandler IntDBConnected;
        private event ConnectionFailedEventHandler IntDBFailedConnecting;
        public event CommandErrorEventHandler DBParseError;

        #region Connect Handling
        // Custom connection handling
        private List<ConnectedEventHandler> ConnectionEventDelegates = new List<ConnectedEventHandler>();
        /// <summary>
        /// Each list mirrors the handlers added to its backing event, one entry per subscription.
        /// The RemoveHandlers methods use it to detach all of them without callers keeping
        /// references.
        /// </summary>
        private List<ConnectionFailedEventHandler> ConnectionFailedEventDelegates = new List<ConnectionFailedEventHandler>();
        /// <summary>
        /// Adding the same handler twice stores it twice, in both the event and the list. Each
        /// remove takes out one occurrence from each.
        /// </summary>
        public event ConnectedEventHandler DBConnected
        {
            add
            {
                this.IntDBConnected += value;
                this.ConnectionEventDelegates.Add(value);
            }
            remove
            {
                this.IntDBConnected -= value;
                this.ConnectionEventDelegates.Remove(value);
            }
        }
        /// <summary>
        /// Detaches every recorded handler from the backing event, then empties the list. After
        /// this call DBConnected raises nothing until new handlers are added.
        /// </summary>
        public void DBConnectedRemoveHandlers()
        {
            foreach (ConnectedEventHandler element in ConnectionEventDelegates)
            {
                this.IntDBConnected -= element;
            }
            this.ConnectionEventDelegates.Clear();
        }

        public event ConnectionFailedEventHandler DBFailedConnecting
        {
            add
            {
                this.IntDBFailedConnecting += value;
                this.ConnectionFailedEventDelegates.Add(value);
            }
            remove
            {
                this.IntDBFailedConnecting -= value;
                this.ConnectionFailedEventDelegates.Remove(value);
            }
        }
        /// <summary>
        /// Same as DBConnectedRemoveHandlers, for the failed-connection handlers.
        /// </summary>
        public void DBFailedConnectingRemoveHandlers()
        {
            foreach (ConnectionFailedEventHandler element in this.ConnectionFailedEventDelegates)
            {
                this.IntDBFailedConnecting -= element;
            }
            this.ConnectionFailedEventDelegates.Clear();            
        }
        #endregion Connect Handling

        /// <summary>
        /// _connectionString stays empty until Connect or ConnectSA builds it. CheckDBConnection
        /// treats an empty string as not connected, while the query methods still try to open it
        /// and end up in their catch paths.
        /// </summary>
        private string _connectionString = "";
        private string _hostServerName = "";
        private string _hostInstanceName = "";
        private string _hostDatabase = "";
        private string _saPassword = "";
        private List<string> _permissions = new List<string>();

        private bool _connected = false;
        /// <summary>
        /// Holds the text of the most recent command started, so ParseError can report which
        /// statement failed.
        /// </summary>
        private string _command = "";

        #endregion Private, Public

        /// <summary>
        /// Raises DBConnected only while _connected is true, so callers must set the flag before
        /// calling, as Connect does.
        /// </summary>
        public virtual void OnConnected(EventArgs e)
        {
            if (_connected && IntDBConnected != null) IntDBConnected(this, e);
        }

        /// <summary>
        /// The mirror of OnConnected: it fires only while _connected is false.
        /// </summary>
        public virtual void FailedConnecting(EventArgs e)
        {
            if (!_connected && IntDBFailedConnecting != null) IntDBFailedConnecting(this, e);
        }
        /// <summary>
        /// Packs the error text together with the last command, the host server and the database,
        /// marked unsuccessful, and raises DBParseError. With no subscribers, the error is dropped.
        /// </summary>
        public virtual void ParseError(string error)
        {
            DBQueryEventArgs args = new DBQueryEventArgs(_command, false, _hostServerName, _hostDatabase, error);
            if (DBParseError != null) DBParseError(this, args);
            args = null;
        }

        #region Database Properties
        /// <summary>
        /// Changing the host, instance, database or sa password clears _connected. The stored
        /// connection string keeps its old value until Connect or ConnectSA runs again.
        /// </summary>
        public string DBHostServer
        {
            get
            {
                return _hostServerName;
            }
            set
            {
                _hostServerName = value;
                _connected = false;
            }
        }
        public string DBHostInstance
        {
            get
            {
                return _hostInstanceName;
            }
            set
            {
                _hostInstanceName = value;
                _connected = false;
            }
        }
        public string DBHostDatabase
        {
            get
            {
                return _hostDatabase;
            }
            set
            {
                _hostDatabase = value;
                _connected = false;
            }
        }

        /// <summary>
        /// The password is write-only; it is read back only when ConnectSA puts it into the sa
        /// template.
        /// </summary>
        public string DBSAPassword
        {
            set
            {
                _saPassword = value;
                _connected = false;
            }
        }

        public bool IsConnected
        {
            get
            {
                return _connected;
            }
        }

        public string ConnectionString
        {
            get
            {
                return _connectionString;
            }
        }
        #endregion

        /// <summary>
        /// Make text values safe
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public string SqlSafe(string text)
        {
            string returnText = "";
            // Doubles each single quote, so it's becomes it''s for use inside a quoted SQL
            // literal. A null input yields an empty string.
            if(text != null) returnText = text.Replace("'", "''");            
            return returnText;
        }
        
        /// <summary>
        /// Check whether a database connection is present
        /// </summary>
        /// <returns></returns>
        public bool CheckDBConnection()
        {
            // With no connection string built yet, this reports not connected without touching the
            // network.
            if (_connectionString != "")
            {
                try
                {
                    // Reading any row from this one-row query proves that the server, login and
                    // database all answer. Any exception, such as a timeout after the 5-second
                    // connect limit, lands in the catch and yields false.
                    _command = "SELECT GETDATE()";
                    SqlConnection SQLconnection = new SqlConnection(_connectionString);
                    SqlCommand SQLcommand = new SqlCommand(_command, SQLconnection);
                    SQLconnection.Open();
                    SqlDataReader reader = SQLcommand.ExecuteReader();
                    // The loop body returns on the first row, so it runs at most once. Falling
                    // through means the query returned no rows.
                    while (reader.Read())
                    {
                        reader.Close();
                        SQLconnection.Close();
                        SQLconnection.Dispose();
                        reader.Dispose();
                        SQLcommand.Dispose();

                        GC.Collect();
                        _connected = true;
                        return true;
                    }
                    reader.Close();
                    SQLconnection.Close();
                    SQLconnection.Dispose();
                    reader.Dispose();
                    SQLcommand.Dispose();

                    GC.Collect();
                    _connected = false;
                    return false;
                }
                catch { _connected = false; return false; }
            }
            else
            {
                _connected = false;
                return false;
            }
        }

        /// <summary>
        /// Execute a database query
        /// </summary>
        /// <param name="cmd"></param>
        public void ExecuteNonQuery(string cmd)
        {
            // Each call opens and closes its own connection. Exceptions are not rethrown but
            // become a DBParseError event carrying the full exception text. cmd runs exactly as
            // given, so any values inside it must already be escaped, for example with SqlSafe.
            try
            {
                _command = cmd;
                SqlConnection SQLconnection = new SqlConnection(_connectionString);
                SqlCommand SQLcommand = new SqlCommand(cmd, SQLconnection);                
                SQLconnection.Open();
                SQLcommand.ExecuteNonQuery();
                SQLconnection.Close();
                SQLconnection.Dispose();
                SQLcommand.Dispose();
            }
            catch (Exception e)
            {
                this.ParseError(e.ToString());  
            }
        }

        /// <summary>
        /// Execute a parameterised database query
        /// </summary>
        /// <param name="cmd"></param>
        /// <param name="parameters"></param>
        private void ExecuteNonQuery(string cmd, params SqlParameter[] parameters)
        {
            // Same flow as the public overload, with the given SqlParameter objects attached to
            // the command. An SqlParameter can belong to only one command's collection at a time,
            // so each statement needs its own parameter objects, as SaveSettingValue supplies.
            try
            {
                _command = cmd;
                SqlConnection SQLconnection = new SqlConnection(_connectionString);
                SqlCommand SQLcommand = new SqlCommand(cmd, SQLconnection);
                SQLcommand.Parameters.AddRange(parameters);
                SQLconnection.Open();
                SQLcommand.ExecuteNonQuery();
                SQLconnection.Close();
                SQLconnection.Dispose();
                SQLcommand.Dispose();
            }
            catch (Exception e)
            {
                this.ParseError(e.ToString());
            }
        }

        public void Connect(string token)
        {            
            // A token that does not match leaves every field unchanged and raises no event.
            if (token == C_connectToken)
            {
                // Database, instance and server must all be non-empty; otherwise the failed event
                // fires without any network work.
                if (_hostDatabase != "" && _hostInstanceName != "" && _hostServerName != "")
                {
                    DomainNameSystem DNS = new DomainNameSystem();
                    // For server dbhost, instance SQLEXPRESS and database Main, the result begins
                    // Data Source=<first resolved address>\SQLEXPRESS; Initial Catalog=Main. If
                    // resolution fails, ResolveIPfromDNS gives an empty string, so Data Source
                    // becomes just \SQLEXPRESS and the probe below fails.
                    _connectionString = C_serverConnectionMain
                        .Replace("#IP#", DNS.ResolveIPfromDNS(_hostServerName))
                        .Replace("#INSTANCE#", _hostInstanceName)
                        .Replace("#DATABASE#", _hostDatabase);

                    // The flag is set before the event is raised because OnConnected and
                    // FailedConnecting both check it.
                    if(this.CheckDBConnection())
                    {
                        _connected = true;
                        OnConnected(EventArgs.Empty);
                    }
                    else
                    {
                        _connected = false;
                        FailedConnecting(EventArgs.Empty);
                    }

                    DNS = null; // local garbage collection
                    GC.Collect();
                }
                else
                {
                    _connected = false;
                    FailedConnecting(EventArgs.Empty);                    
                }
            }
        }

        /// <summary>
        /// Follows the same steps as Connect but uses the sa template, which logs into Master with
        /// the DBSAPassword value. The database property must still be non-empty to pass the check,
        /// even though this template opens Master.
        /// </summary>
        public void ConnectSA(string token)
        {
            if (token == C_connectToken)
            {
                if (_hostDatabase != "" && _hostInstanceName != "" && _hostServerName != "")
                {
                    DomainNameSystem DNS = new DomainNameSystem();
                    
                    _connectionString = C_serverConnectionInitialSA
                         .Replace("#IP#", DNS.ResolveIPfromDNS(_hostServerName))
                         .Replace("#INSTANCE#", _hostInstanceName)
                         .Replace("#DATABASE#", _hostDatabase)
                         .Replace("#PWD#", _saPassword);
                    
                    if (this.CheckDBConnection())
                    {
                        _connected = true;
                        OnConnected(EventArgs.Empty);
                    }
                    else
                    {
                        _connected = false;
                        FailedConnecting(EventArgs.Empty);
                    }

                    DNS = null; // local garbage collection
                    GC.Collect();
                }
                else
                {
                    _connected = false;
                    FailedConnecting(EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Get a setting
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public string GetSettingValue(string setting, string hostName)
        {
            // Returns the value column of the matching row as text. It returns an empty string
            // when no row matches, when the value is NULL (DBNull converts to an empty string) or
            // when anything throws. Null arguments are sent as empty strings, so they match only
            // rows stored with empty keys.
            string returnValue = "";

            string str_select = "SELECT TOP 1 value FROM softwareSettings WHERE item=@item AND hostName=@hostName";            
            SqlConnection SQLconnection = null;
            SqlCommand SQLcommand = null;
            SqlDataReader SQLReader = null;

            try
            {
                SQLconnection = new SqlConnection(_connectionString);
                SQLcommand = new SqlCommand(str_select, SQLconnection);
                SQLcommand.Parameters.AddWithValue("@item", setting ?? "");
                SQLcommand.Parameters.AddWithValue("@hostName", hostName ?? "");
                SQLconnection.Open();

                SQLReader = SQLcommand.ExecuteReader();
                // TOP 1 limits the result to one row, so this loop runs at most once.
                while (SQLReader.Read())
                {
                    returnValue = SQLReader[0].ToString();
                }

                SQLconnection.Close();
                SQLcommand.Dispose();
                SQLReader.Dispose();
                SQLconnection.Dispose();
            }
            catch
            {
                if (SQLconnection != null) SQLconnection.Dispose();
                return "";
            }
            return returnValue;
        }
        /// <summary>
        /// Get Setting Value with no hostName used
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public string GetSettingValueNoHostName(string setting)
        {
            // Matches on item alone. When several host names store the same item, the query has no
            // ORDER BY, so SQL Server may return any one of their values.
            string returnValue = "";

            string str_select = "SELECT TOP 1 value FROM softwareSettings WHERE item=@item";
            SqlConnection SQLconnection = null;
            SqlCommand SQLcommand = null;
            SqlDataReader SQLReader = null;

            try
            {
                SQLconnection = new SqlConnection(_connectionString);
                SQLcommand = new SqlCommand(str_select, SQLconnection);
                SQLcommand.Parameters.AddWithValue("@item", setting ?? "");
                SQLconnection.Open();

                SQLReader = SQLcommand.ExecuteReader();
                while (SQLReader.Read())
                {
                    returnValue = SQLReader[0].ToString();
                }

                SQLconnection.Close();
                SQLcommand.Dispose();
                SQLReader.Dispose();
                SQLconnection.Dispose();
            }
            catch
            {
                if (SQLconnection != null) SQLconnection.Dispose();
                return "";
            }
            return returnValue;
        }
        /// <summary>
        /// Save a setting
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        /// <param name="hostName"></param>
        public void SaveSettingValue(string setting, string value, string hostName)
        {
            // The guard rejects only an empty string. A null setting passes and is stored under
            // the empty item name by the ?? fallbacks.
            if (setting != "")
            {
                // Deleting and then inserting replaces any existing rows for the item and host
                // with a single row. The two statements run on separate connections with no
                // transaction. If the insert fails, the item is left with no row, and callers
                // learn of it only through DBParseError.
                ExecuteNonQuery("DELETE FROM softwareSettings WHERE item=@item AND hostName=@hostName",
                    new SqlParameter("@item", setting ?? ""), new SqlParameter("@hostName", hostName ?? ""));
                ExecuteNonQuery("INSERT INTO softwareSettings (item,value,hostName) VALUES (@item,@value,@hostName)",
                    new SqlParameter("@item", setting ?? ""), new SqlParameter("@value", value ?? ""), new SqlParameter("@hostName", hostName ?? ""));
            }
        }

        /// <summary>
        /// Same lookup as GetSettingValue, against userSettings and narrowed further by user name.
        /// </summary>
        public string GetUserSettingValue(string setting, string hostName, string userName)
        {
            string returnValue = "";

            string str_select = "SELECT TOP 1 value FROM userSettings WHERE item=@item AND hostName=@hostName AND userName=@userName";
            SqlConnection SQLconnection = null;
            SqlCommand SQLcommand = null;
            SqlDataReader SQLReader = null;

            try
            {
                SQLconnection = new SqlConnection(_connectionString);
                SQLcommand = new SqlCommand(str_select, SQLconnection);
                SQLcommand.Parameters.AddWithValue("@item", setting ?? "");
                SQLcommand.Parameters.AddWithValue("@hostName", hostName ?? "");
                SQLcommand.Parameters.AddWithValue("@userName", userName ?? "");
                SQLconnection.Open();

                SQLReader = SQLcommand.ExecuteReader();
                while (SQLReader.Read())
                {
                    returnValue = SQLReader[0].ToString();
                }

                SQLconnection.Close();
                SQLcommand.Dispose();
                SQLReader.Dispose();
                SQLconnection.Dispose();
            }
            catch
            {
                if (SQLconnection != null) SQLconnection.Dispose();
                return "";
            }
            return returnValue;
        }

        /// <summary>
        /// Replaces the user's row the same way SaveSettingValue does, keyed by item, host and user
        /// name.
        /// </summary>
        public void SaveUserSettingValue(string setting, string value, string hostName, string userName)
        {
            if (setting != "")
            {
                ExecuteNonQuery("DELETE FROM userSettings WHERE item=@item AND hostName=@hostName AND username=@userName",
                    new SqlParameter("@item", setting ?? ""), new SqlParameter("@hostName", hostName ?? ""), new SqlParameter("@userName", userName ?? ""));
                ExecuteNonQuery("INSERT INTO userSettings (item,value,hostName, userName) VALUES (@item,@value,@hostName,@userName)",
                    new SqlParameter("@item", setting ?? ""), new SqlParameter("@value", value ?? ""), new SqlParameter("@hostName", hostName ?? ""), new SqlParameter("@userName", userName ?? ""));
            }
        }
        /// <summary>
        /// Get Setting Value with no hostName used
        /// </summary>
        /// <param name="setting"></param>
        /// <returns></returns>
        public byte[] GetSettingValueNoHostNameBinary(string setting)
        {
            // Returns the varbinary column as a byte array. It returns null when no row matches,
            // the stored value is NULL or the read throws.
            byte[] returnValue = null;

            string str_select = "SELECT TOP 1 value FROM softwareSettingsBinary WHERE item=@item";
            SqlConnection SQLconnection = null;
            SqlCommand SQLcommand = null;
            SqlDataReader SQLReader = null;

            try
            {
                SQLconnection = new SqlConnection(_connectionString);
                SQLcommand = new SqlCommand(str_select, SQLconnection);
                SQLcommand.Parameters.AddWithValue("@item", setting ?? "");
                SQLconnection.Open();

                SQLReader = SQLcommand.ExecuteReader();
                while (SQLReader.Read())
                {
                    // The ToString test screens out DBNull, whose text is empty, before the cast.
                    // A byte array's text is its type name, so real data passes, and an empty
                    // varbinary comes back as a zero-length array.
                    if (SQLReader[0].ToString() != "") returnValue = (byte[])SQLReader[0];
                }

                SQLconnection.Close();
                SQLcommand.Dispose();
                SQLReader.Dispose();
                SQLconnection.Dispose();
            }
            catch
            {
                if (SQLconnection != null) SQLconnection.Dispose();
                return null;
            }
            return returnValue;
        }
        /// <summary>
        /// Get a setting
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        public byte[] GetSettingValueBinary(string setting, string hostName)
        {
            // Host-specific version of GetSettingValueNoHostNameBinary, returning null under the
            // same conditions.
            byte[] returnValue = null;

            string str_select = "SELECT TOP 1 value FROM softwareSettingsBinary WHERE item=@item AND hostName=@hostName";
            SqlConnection SQLconnection = null;
            SqlCommand SQLcommand = null;
            SqlDataReader SQLReader = null;

            try
            {
                SQLconnection = new SqlConnection(_connectionString);
                SQLcommand = new SqlCommand(str_select, SQLconnection);
                SQLcommand.Parameters.AddWithValue("@item", setting ?? "");
                SQLcommand.Parameters.AddWithValue("@hostName", hostName ?? "");
                SQLconnection.Open();

                SQLReader = SQLcommand.ExecuteReader();
                while (SQLReader.Read())
                {
                    if (SQLReader[0].ToString() != "") returnValue = (byte[])SQLReader[0];
                }

                SQLconnection.Close();
                SQLcommand.Dispose();
                SQLReader.Dispose();
                SQLconnection.Dispose();
            }
            catch
            {
                if (SQLconnection != null) SQLconnection.Dispose();
                return null;
            }
            return returnValue;
        }
        /// <summary>
        /// Save a setting
        /// </summary>
        /// <param name="setting"></param>
        /// <param name="value"></param>
        /// <param name="hostName"></param>
        public void SaveSettingValue(string setting, byte[] value, string hostName)
        {
            // A null value is ignored entirely, so this overload cannot clear a binary setting; an
            // existing row stays as it was.
            if (setting != "" && value != null)
            {
                try
                {
                    // Unlike the text overload, the DELETE and INSERT go to the server as one
                    // batch on one command and share a single parameter set.
                    string str_select = "DELETE FROM softwareSettingsBinary WHERE item=@item AND hostName=@hostName ";
                    str_select += "INSERT INTO softwareSettingsBinary (item,value,hostName) VALUES (@item,@Data,@hostName)";

                    SqlConnection SQLconnection = new SqlConnection(_connectionString);
                    SqlCommand SQLcommand = new SqlCommand(str_select, SQLconnection);

                    // The value is bound explicitly as VarBinary rather than left for AddWithValue
                    // to infer from the array.
                    SqlParameter sqlc_data = SQLcommand.Parameters.Add("@data", SqlDbType.VarBinary);
                    sqlc_data.Value = value;
                    SQLcommand.Parameters.AddWithValue("@item", setting ?? "");
                    SQLcommand.Parameters.AddWithValue("@hostName", hostName ?? "");

                    SQLconnection.Open();
                    SQLcommand.ExecuteNonQuery();
                    SQLconnection.Close();
                    SQLcommand.Dispose();
                }
                catch (Exception e)
                {
                    this.ParseError(e.ToString());
                }
            }
        }

        #region Permissions
        /// <summary>
        /// Check for permissions
        /// </summary>
        /// <param name="element"></param>
        /// <returns></returns>
        public bool CheckPermissions(string element)
        {
            // Matching is case-insensitive because both this lookup and AddPermissions lower-case
            // their input. A null element throws from ToLower.
            bool returnValue = false;
            
            if (_permissions.Contains(element.ToLower())) returnValue = true;

            return returnValue;
        }

        /// <summary>
        /// Clear permissions
        /// </summary>
        public void ClearPermissions()
        {
            _permissions.Clear();
        }

        /// <summary>
        /// Add a permission
        /// </summary>
        /// <param name="permission"></param>
        public void AddPermissions(string permission)
        {
            // Duplicates are kept; only ClearPermissions removes entries.
            _permissions.Add(permission.ToLower());
        }

        /// <summary>
        /// List of permissions
        /// </summary>
        public List<string> Permissions
        {
            get
            {
                // Returns the live list itself, so changes made through it affect CheckPermissions
                // directly. Items added that way are not lower-cased.
                return _permissions;
            }
        }
        #endregion
    }
}
