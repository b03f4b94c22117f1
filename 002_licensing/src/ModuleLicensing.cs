/*
 * Checks whether the current machine or Windows user holds a licence recorded in a SQL Server
 * database and, when asked, claims a free licence slot for it. A caller first assigns
 * InitialisedSQLConnection and ApplicationIdent, then calls one of the CheckForValidLicense
 * overloads, and afterwards reads IsLicenseValid, AvaliableLicenses or DebugSQLCall. The generic
 * path goes through ValidLicenseCheckLink. It looks up an assignment by MAC address or user name,
 * records a request row when none is found, and can insert an assignment when the limit allows.
 * The GG_QC and GG_WS idents are routed to separate fixed-ident checks instead. Other members load
 * totals and lists of linked users and computers for the GG_QC ident into instance fields. Queries
 * are built as strings with values passed through SqlSafe, and most run on their own short-lived
 * SqlConnection opened from the shared connection string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using SQL;

namespace licensing
{
    public class ModuleLicensing
    {
        /// <summary>
        /// Static, so the connection set through InitialisedSQLConnection on any instance is the
        /// one all instances use. Until it is set, the query-building methods fail with a null
        /// reference.
        /// </summary>
        private static SQLUniversal _databaseConnection;
        
        /// <summary>
        /// Compared without regard to case by the ApplicationIdent setter, and inserted into every
        /// generic query. It stays empty until that setter runs.
        /// </summary>
        private string _applicationIdent = "";
        /// <summary>
        /// Lower-case, colon-separated MAC addresses of this machine, filled once by the
        /// constructor. Every hostMAC clause is built from this list, and a new application-level
        /// request row stores its first entry.
        /// </summary>
        private List<string> _macList = new List<string>();
        /// <summary>
        /// Free slots from the last auto-assign attempt, computed as limit minus assignments. It is
        /// reset to 0 at the start of each attempt and goes negative when assignments exceed the
        /// limit: a limit of 3 with 5 assignments gives -2.
        /// </summary>
        private int _avaliable = 0;
        /// <summary>
        /// Result of the most recent check. The parameterless overload leaves it unchanged when
        /// neither the GG_QC flag nor the GG_WS flag is set.
        /// </summary>
        private bool _validLicense = false;
        /// <summary>
        /// Level flags stored by the five-argument CheckForValidLicense so that ForceTakeLicense
        /// can repeat the same kind of check. All four start false.
        /// </summary>
        private bool _isClient = false;
        private bool _isUser = false;
        private bool _isApplication = false;
        private bool _isSite = false;
        /// <summary>
        /// Filled by GetQuickCallLicensingTotals. Both are 0 until it runs, and both are left at 0
        /// when it fails.
        /// </summary>
        private int _qcClients = 0;
        private int _qcLicenses = 0;
        private bool siteLicense = false;
        /// <summary>
        /// Filled by LoadQCClients or LoadQCLinkedUsersAndComputers. The properties hand out these
        /// same list objects, so a caller holding one sees later clears and reloads.
        /// </summary>
        private List<string> _qcUsers = new List<string>();
        private List<string> _qcComputers = new List<string>();
        /// <summary>
        /// Set true by ApplicationIdent for GG_QC, or through the IsQuickCall setter. While true,
        /// both CheckForValidLicense overloads go to CheckForValidQCLicense.
        /// </summary>
        private bool _isQuickCall = false;
        /// <summary>
        /// Holds the last query text run by the GG_QC, fixed-ident and GG_WS checks. The generic
        /// MAC and user-name checks do not write it.
        /// </summary>
        private string _debug = "";
        /// <summary>
        /// Only the ApplicationIdent setter for GG_WS ever sets this, and nothing in the class
        /// clears it again.
        /// </summary>
        private bool _isWorkstationSignIn = false;

        /// <summary>
        /// Module Licensing Constructor.
        /// </summary>
        public ModuleLicensing()
        {
            // The list is replaced outright by GetLocalMACAddressList, which returns an empty list
            // when the WMI query fails. The instance therefore always ends up with a non-null MAC
            // list.
            _macList = new List<string>();
            _macList.Clear();
            _macList = GetLocalMACAddressList();
        }
        /// <summary>
        /// Gets the debug SQL Strings.
        /// </summary>
        public string DebugSQLCall
        {
            
            get
            {
                return _debug;
            }
        }

        /// <summary>
        /// Gets if the valid license has been found.
        /// </summary>
        public bool IsLicenseValid
        {
            get
            {
                return _validLicense;
            }
        }
        /// <summary>
        /// Sets if the GigGuard QuickCall4 SQL Methods should be used.
        /// </summary>
        public bool IsQuickCall
        {
            get
            {
                return _isQuickCall;
            }
            set
            {
                // Setting true routes both CheckForValidLicense overloads to
                // CheckForValidQCLicense. Setting false does not affect the GG_WS routing.
                _isQuickCall = value;
            }
        }
        /// <summary>
        /// Sets an already initialised SQL Connection. Must be done before  attempting to use licensing.
        /// </summary>
        public SQLUniversal InitialisedSQLConnection
        {
            set
            {
                // Assigns the static field, so this replaces the connection for all instances, not
                // only this one.
                _databaseConnection = value;
            }
        }
        /// <summary>
        /// Sets the application ident for the current application. Must be done before attempting to use licensing. Set to GG_QC to use GigGuard QuickCall Licensing.
        /// </summary>
        public string ApplicationIdent
        {
            set
            {
                _applicationIdent = value;
                // Matching ignores case, so "GG_QC" and "gg_qc" both switch on the GG_QC path.
                // This setter only ever sets the flags and never clears them, so assigning a
                // different ident later keeps the earlier routing. A null value throws at ToLower.
                if (_applicationIdent.ToLower() == "gg_qc") _isQuickCall = true;
                if (_applicationIdent.ToLower() == "gg_ws") _isWorkstationSignIn = true;
                 
            }
        }
        /// <summary>
        /// Gets the number of avaliable licenses.
        /// </summary>
        public int AvaliableLicenses
        {
            // Changes only when a check ran with autoAssign and found no existing assignment.
            // Otherwise it keeps whatever value the previous attempt left.
            get
            {
                return _avaliable;
            }
        }
        /// <summary>
        /// Removes all license assignments.
        /// </summary>
        /// <returns>Returns true if completed successfully.</returns>
        public bool ForceTakeLicense()
        {
            try
            {
                string query = "";
                // The first delete removes every assignment tied to licences of the current ident.
                // The register delete that follows runs in the same batch on the same connection.
                query = "DELETE FROM licAssignment WHERE fkLicID  IN (SELECT  LicID FROM licInstanceDetails WHERE applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "') ";
                query = query + " DELETE FROM licLocalRegister WHERE applicationIdent = 'B" + _databaseConnection.SqlSafe(_applicationIdent) + "'"; 
                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                sqlCommand.ExecuteNonQuery();
                sqlConnection.Close();
                sqlCommand.Dispose();
                sqlConnection.Dispose();
                // Re-runs the check with autoAssign forced on and with the level flags stored by
                // the last five-argument call. An instance that never made that call passes
                // all-false flags. When the GG_QC or GG_WS flag is set, the call is routed to the
                // parameterless check instead.
                CheckForValidLicense(true, _isApplication, _isUser, _isClient, _isSite);
                return _validLicense;
            }
            catch
            {
                // Any exception, in the deletes or in the re-check, returns false, the same value
                // an unlicensed result gives.
                return false;
            }
        }
        /// <summary>
        /// Checks if the computers MAC is within and assigned to one of the licenses.
        /// </summary>
        /// <param name="autoAssign">If the computers MAC is not in a license, and a license is avaliable, use this license.</param>
        /// <param name="isApplication">If this license is on an application level, and not a user or client.</param>
        /// <param name="isUser">If this license is on an user level.</param>
        /// <param name="isClient">If this license is on a client level.</param>
        /// <returns>TRUE if currently licensed.</returns>
        private bool ValidLicenseCheckLink(bool autoAssign, bool isApplication, bool isUser, bool isClient, bool isSite)
        {
            // Works in up to three database steps. First it looks for an existing active
            // assignment for this ident, matched by MAC, user name or either. If none is found it
            // records a request through AddLicenseRequest. When autoAssign is set it then claims a
            // free slot and looks again. It returns true only when a lookup returns at least one
            // row.
            bool returnVal = false;
            string query = "";

            try
            {
                // Base lookup: an active licence for this ident, linked through licAssignment to a
                // register row. The level branches below either append to this WHERE tail or
                // replace the whole query.
                query = " SELECT localLicID FROM licLocalRegister JOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fkLocalLicID JOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID AND licInstanceDetails.isActive = 1 WHERE licLocalRegister.applicationIdent = '" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND ";
         
                // Application level matches any local MAC. With MACs a and b the tail becomes
                // (licLocalRegister.hostMAC = 'a' OR licLocalRegister.hostMAC = 'b').
                if (isApplication)
                {
                    int count = 0;
                    foreach (string macAddress in _macList)
                    {
                        if (count == 0)
                        {
                            query = query + "(licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                            
                        }
                        else
                        {
                           
                            query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                        }
                        count++;
                    }
                    query += ")";
                }
                else
                {
                    if (isUser)
                    {
                        // User level replaces the whole query and matches the bare
                        // Environment.UserName, with no domain prefix.
                        query = " SELECT localLicID FROM licLocalRegister JOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fkLocalLicID JOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID AND licInstanceDetails.isActive = 1 WHERE licLocalRegister.applicationIdent = '" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND username='" + _databaseConnection.SqlSafe(Environment.UserName) + "'";
                    }
                    else
                    {
                        if (isClient)
                        {
                            // Client level accepts either a MAC match or the user name. With one
                            // MAC the tail reads ((licLocalRegister.hostMAC = 'a') OR username =
                            // 'u'); the parenthesis opened here is closed after the user name.
                            query = " SELECT localLicID FROM licLocalRegister JOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fkLocalLicID JOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID AND licInstanceDetails.isActive = 1 WHERE licLocalRegister.applicationIdent = '" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND (";
                            int count = 0;
                            foreach (string macAddress in _macList)
                            {
                                if (count == 0)
                                {
                                    query = query + "(licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";

                                }
                                else
                                {

                                    query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                                }
                                count++;
                            }
                            query = query + ") OR  username = '" + _databaseConnection.SqlSafe(Environment.UserName) + "')";
                        }
                    }
                }
                if (query != "")
                {
                    SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                    SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                    sqlConnection.Open();
                    SqlDataReader dataReader = sqlCommand.ExecuteReader();
                    // Any returned row counts as licensed; the row values themselves are never
                    // read.
                    while (dataReader.Read())
                    {
                        returnVal = true;
                    }
                    sqlConnection.Close();
                    sqlCommand.Dispose();
                    dataReader.Dispose();
                    sqlConnection.Dispose();
                }
                else
                {
                    return false;
                }
               
            }
            catch
            {
                // A failed lookup returns false at once, so no request is recorded and no slot is
                // claimed.
                return false;
                
            }

            // Reached only after the lookup ran without error. AddLicenseRequest sits outside any
            // try block, so an exception from it reaches the caller instead of being turned into
            // false.
            if (!returnVal) AddLicenseRequest(isApplication,isUser,isSite); 
            // Auto-assign runs only when the lookup found nothing and the caller asked for it.
            if (!returnVal & autoAssign)
            {
               
                try
                {
                    int used = 0;
                    _avaliable = 0;
                    int avaliable = 0;
                    // STEP 1 - Check if there are avaliable licenses
                    query = "SELECT COUNT(licLinkID), userLimit,applicationLimit FROM licInstanceDetails LEFT JOIN  licAssignment ON licAssignment.fkLicID=licInstanceDetails.licID WHERE applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "'  GROUP by userLimit,applicationLimit";
                    SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                    SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                    sqlConnection.Open();
                    SqlDataReader dataReader = sqlCommand.ExecuteReader();
                    while (dataReader.Read())
                    {
                        // The count is always read. The limit comes from userLimit at user level
                        // and from applicationLimit at application level. A null limit arrives as
                        // DBNull, whose empty text fails TryParse and gives 0.
                        int.TryParse(dataReader[0].ToString(), out used);
                       
                        if (isUser) {
                            int.TryParse(dataReader[1].ToString(), out avaliable);
                        }
                        if(isApplication) {
                            int.TryParse(dataReader[2].ToString(), out avaliable);
                        }

                    }
                   
                    // Example: an applicationLimit of 5 with 3 assignments gives 2, so a slot is
                    // claimed. A limit of 5 with 5 assignments gives 0, nothing is inserted and
                    // the method returns false.
                    _avaliable = avaliable - used;
                    if (_avaliable > 0)
                    {
                        // STEP 2 - Add MAC Address to LicAssignment File
                        
                        if (isApplication)
                        {
                            // Pairs a licence row for this ident with a register row whose hostMAC
                            // matches a local MAC, taking the first joined row through TOP 1. The
                            // SELECT has no ORDER BY, so SQL Server decides which pair is
                            // inserted.
                            query = "INSERT INTO licAssignment (fkLicID,fklocalLicID) \r\nSELECT TOP 1 licID,localLicID FROM licLocalRegister JOIN licInstanceDetails ON licLocalRegister.applicationIdent=licInstanceDetails.applicationIdent \r\nWHERE licLocalRegister.applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND ";
                            int count = 0;
                            foreach (string macAddress in _macList)
                            {
                                if (count == 0)
                                {
                                    query = query + "(licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";

                                }
                                else
                                {

                                    query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                                }
                                count++;
                            }
                            query = query + ")";
                        }
                        else
                        {
                            if (isUser)
                            {
                                // User level pairs by the bare user name in the same way.
                                query = "INSERT INTO licAssignment (fkLicID,fklocalLicID) \r\nSELECT TOP 1 licID,localLicID FROM licLocalRegister JOIN licInstanceDetails ON licLocalRegister.applicationIdent=licInstanceDetails.applicationIdent \r\nWHERE licLocalRegister.applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND username = '" + _databaseConnection.SqlSafe(Environment.UserName) + "'";
                            }
                        }
                        if (query != "")
                        {
                            sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                            sqlCommand = new SqlCommand(query, sqlConnection);
                            sqlConnection.Open();
                            sqlCommand.ExecuteNonQuery();
                            sqlConnection.Close();
                            sqlCommand.Dispose();
                            // Disposes the reader from the count step, which stayed open until
                            // now.
                            dataReader.Dispose();
                            sqlConnection.Dispose();
                            // STEP 3 - Re-check for valid license
                            query = "";
                            // Step 3 repeats the first lookup, so the result reflects the rows the
                            // insert actually wrote.
                            try
                            {
                                query = " SELECT localLicID FROM licLocalRegister JOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fkLocalLicID JOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID AND licInstanceDetails.isActive = 1 WHERE licLocalRegister.applicationIdent = '" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND ";
                                if (isApplication)
                                {
                                    int count = 0;
                                    foreach (string macAddress in _macList)
                                    {
                                        if (count == 0)
                                        {
                                            query = query + "(licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                                        }
                                        else
                                        {

                                            query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                                        }
                                        count++;
                                    }
                                    query += ")";
                                }
                                else
                                {
                                    if (isUser)
                                    {
                                        query = " SELECT localLicID FROM licLocalRegister JOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fkLocalLicID JOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID AND licInstanceDetails.isActive = 1 WHERE licLocalRegister.applicationIdent = '" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND username='" + _databaseConnection.SqlSafe(Environment.UserName) + "'";
                                    }
                                }
                                if (query != "")
                                {
                                    sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                                    sqlCommand = new SqlCommand(query, sqlConnection);
                                    sqlConnection.Open();
                                    dataReader = sqlCommand.ExecuteReader();
                                    while (dataReader.Read())
                                    {
                                        returnVal = true;
                                    }
                                    sqlConnection.Close();
                                    sqlCommand.Dispose();
                                    dataReader.Dispose();
                                    sqlConnection.Dispose();
                                }
                                else
                                {
                                    returnVal = false;
                                }

                            }
                            catch
                            {
                                return false;

                            }
                        }
                        else
                        {
                            returnVal = false;
                        }
                    }
                }
                catch
                {
                    // Errors in the count, the insert or the re-check all end in false. An
                    // assignment that was inserted before the error stays in the table.
                    return false;

                }

            }
            
            return returnVal;
        }
        /// <summary>
        /// Checks if the current is computer actively assigned to the license and activey and linked to the current application.
        /// </summary>
        /// <param name="autoAssign">If the computers MAC is not in a license, and a license is avaliable, use this license.</param>
        /// <param name="isApplication">If this license is on an application level, and not a user or client.</param>
        /// <param name="isUser">If this license is on an user level.</param>
        /// <param name="isClient">If this license is on a client level.</param>
        public void CheckForValidLicense(bool autoAssign, bool isApplication, bool isUser, bool isClient, bool isSite)
        {

            // The GG_QC and GG_WS routes ignore every argument, do not store the level flags, and
            // go to the parameterless overload.
            if ( _isQuickCall | _isWorkstationSignIn)
            {
                CheckForValidLicense();

            }
            else
            {
                // The level flags are stored before the lookup so that ForceTakeLicense can repeat
                // this call. _validLicense is cleared first, so an exception thrown during the
                // check leaves it false.
                _isClient = isClient;
                _isUser = isUser;
                _isSite = isSite;
                _isApplication = isApplication;
                _validLicense = false;
                if (ValidLicenseCheckLink(autoAssign, _isApplication, _isUser, _isClient, _isSite))
                {
                    _validLicense = true;
                }
                else
                {
                    _validLicense = false;
                }
            }
        }
        /// <summary>
        /// Routes by flag: the GG_QC check runs first, then the GG_WS check. When both flags are
        /// set, the GG_WS result overwrites the GG_QC one. When neither is set, _validLicense is
        /// left as it was. Exceptions from either check are not caught here.
        /// </summary>
        public void CheckForValidLicense()
        {
            
            if (_isQuickCall)
            {
                if (CheckForValidQCLicense())
                {
                    _validLicense = true;

                }
                else
                {
                    _validLicense = false;
                }
            }
            if (_isWorkstationSignIn)
            {
                if (CheckForValidWSLicense())
                {
                    _validLicense = true;

                }
                else
                {
                    _validLicense = false;
                }
            }
            
        }
        /// <summary>
        /// Checks if the computer is licensed for GG_QC.
        /// </summary>
        /// <returns>Returns true if licensed.</returns>
        private bool CheckForValidQCLicense()
        {
            
            Boolean returnVal = false;
            string query = "SELECT licID FROM  licInstanceDetails\r\nWHERE applicationIdent = 'GG_QC' AND licInstanceDetails.isActive = 1 AND GETDATE() BETWEEN licInstanceDetails.installDate AND licInstanceDetails.expiryDate\r\nAND siteLicense=1\r\nUNION SELECT localLicID FROM licLocalRegister \r\nJOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fklocalLicID\r\nJOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID\r\nWHERE licLocalRegister.applicationIdent = 'GG_QC' AND licInstanceDetails.isActive = 1 AND GETDATE() BETWEEN licInstanceDetails.installDate AND licInstanceDetails.expiryDate\r\nAND(licLocalRegister.hostname = '" + _databaseConnection.SqlSafe(Environment.MachineName) + "' OR licLocalRegister.username = '" + _databaseConnection.SqlSafe(Environment.UserDomainName + "\\" + Environment.UserName) + "'";
            
            foreach (string macAddress in _macList)
            {
                // Every MAC is appended with a leading OR. With no MACs the clause still closes as
                // (hostname = ... OR username = ...).
                query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";

            }
            query += ")";
           
            if (query != "")
            {
                // Stored before execution, so DebugSQLCall shows this text even when the query
                // then fails.
                _debug = query;

                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                SqlDataReader dataReader = sqlCommand.ExecuteReader();
                while (dataReader.Read())
                {
                    returnVal = true;
                }
                sqlConnection.Close();
                sqlCommand.Dispose();
                dataReader.Dispose();
                sqlConnection.Dispose();
            }
            else
            {
                return false;
               
            }
            return returnVal;
        }

        /// <summary>
        /// Sets IsLicenseValid from whether any active licence with the fixed ident in its query
        /// exists. It ignores the machine, the user and the current ApplicationIdent. The window
        /// runs until one day past expiryDate, so a licence stays valid for 24 hours after that
        /// value. Exceptions are not caught.
        /// </summary>
        public void CheckForValidQuickCall4License()
        {
            _validLicense = false;
            string query = "SELECT licID FROM licInstanceDetails WHERE applicationIdent='QuickCall4' AND isActive=1 AND GETDATE() < DATEADD(DAY,1,expiryDate)";

            if (query != "")
            {
                _debug = query;
                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                SqlDataReader dataReader = sqlCommand.ExecuteReader();
                while (dataReader.Read())
                {
                    _validLicense = true;
                }
                sqlConnection.Close();
                sqlCommand.Dispose();
                dataReader.Dispose();
                sqlConnection.Dispose();
            }
            else
            {
                _validLicense = false;

            }
        }
        /// <summary>
        /// Adds a new license request for the current user/application/mac address to be checked at head office.
        /// </summary>
        /// <param name="isApplication">Is this request on an application level, and not a user or client.</param>
        /// <param name="isUser">Is this license on an user level.</param>
        /// <param name="isSite">Is this license on a site level.</param>
        private void AddLicenseRequest(bool isApplication,bool isUser, bool isSite)
        {
            // Sends one T-SQL batch that selects the matching register rows and uses @@ROWCOUNT to
            // choose between two actions. It either inserts a new request row or refreshes
            // requestDate on the existing ones, so repeated failed checks do not add rows each
            // time. Only the application and user levels build a batch; otherwise nothing is sent.
            string query = "";
            if (isApplication)
            {
                query = "SELECT localLicID FROM licLocalRegister WHERE  applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND ";
                int count = 0;
                foreach (string macAddress in _macList)
                {
                    if (count == 0)
                    {
                        query = query + "(licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";

                    }
                    else
                    {

                        query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                    }
                    count++;
                }
                query += ") ";
                query += " IF @@ROWCOUNT=0  BEGIN";
                // A new application-level row stores only the first local MAC. The lookups match
                // any local MAC, so the row is still found later if the adapters are listed in a
                // different order.
                query = query + " INSERT INTO licLocalRegister (applicationIdent,hostMAC,requestDate) VALUES ('" + _databaseConnection.SqlSafe(_applicationIdent) + "','" + _databaseConnection.SqlSafe(_macList[0])  + "',GETDATE())";
                query += " END ELSE BEGIN";
                // The update refreshes every row that matches any of the local MACs.
                query = query + " UPDATE licLocalRegister SET requestDate=GETDATE() WHERE  applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND ";
                count = 0;
                foreach (string macAddress in _macList)
                {
                    if (count == 0)
                    {
                        query = query + "(licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                        
                    }
                    else
                    {

                        query = query + " OR licLocalRegister.hostMAC = '" + _databaseConnection.SqlSafe(macAddress) + "'";
                    }
                    count++;
                }
                query += ") END";
            }
            else
            {
                if (isUser)
                {
                    query = "SELECT localLicID FROM licLocalRegister WHERE  applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND username='" + _databaseConnection.SqlSafe(Environment.UserName) + "'";
                    query += " IF @@ROWCOUNT=0  BEGIN";
                    // User-level rows record the bare Environment.UserName, the same form the
                    // generic lookup compares against.
                    query = query + " INSERT INTO licLocalRegister (applicationIdent,username,requestDate) VALUES ('" + _databaseConnection.SqlSafe(_applicationIdent) + "','" + _databaseConnection.SqlSafe(Environment.UserName)  + "',GETDATE())";
                    query += " END ELSE BEGIN";
                    query = query + " UPDATE licLocalRegister SET requestDate=GETDATE() WHERE  applicationIdent='" + _databaseConnection.SqlSafe(_applicationIdent) + "' AND  username='" + _databaseConnection.SqlSafe(Environment.UserName)  + "'";
                    query += " END";
                }
            }
            if (query != "")
            {
                _databaseConnection.ExecuteNonQuery(query);
            }

        }
        /// <summary>
        /// Gets a list of all usable local MAC addresses.
        /// </summary>
        /// <returns>Returns list in string format.</returns>
        private List<string> GetLocalMACAddressList()
        {
            // Queries WMI for adapters that report a MAC, leaving out the one described as RAS
            // Async Adapter. Any WMI failure is swallowed, and the method returns whatever was
            // collected before it, which may be an empty list.
            List<string> localMacAddresses = new List<string>();
            try
            {
                System.Management.ConnectionOptions connection = new System.Management.ConnectionOptions();
                System.Management.ManagementScope scope = new System.Management.ManagementScope(@"\\..", connection);
                System.Management.ObjectQuery query = new System.Management.ObjectQuery("select * from Win32_NetworkAdapter where macaddress is not null and description <> \"RAS Async Adapter\"");
                System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher(scope, query);
                System.Management.ManagementObjectCollection results = searcher.Get();
                foreach (System.Management.ManagementObject result in results)
                {
                    // Keeps only the colon form. "AA:BB:CC:DD:EE:FF" has 17 characters, and 12
                    // once the colons are removed, so it is kept and stored as
                    // "aa:bb:cc:dd:ee:ff". A dash-separated address of the same length fails the
                    // second test.
                    if (result["macaddress"].ToString().Length == 17 && result["macaddress"].ToString().Replace(":", "").Length == 12)
                    {
                        localMacAddresses.Add(result["macaddress"].ToString().ToLower());
                    }
                }
                connection = null;
                scope = null;
                query = null;
                searcher = null;
                results = null;
                GC.Collect();
            }
            catch
            {

            }
            return localMacAddresses;
        }
        /// <summary>
        /// Gets the total number of QuickCall clients linked. 
        /// </summary>
        public int QCClients
        {
            get
            {
                return _qcClients;
            }
        }
        /// <summary>
        /// Gets the total number of QuickCall licenses issued. 
        /// </summary>
        public int QCLicenses
        {
            get
            {
                return _qcLicenses;
            }
        }
        /// <summary>
        /// Gets the total number of remaining avaliable QuickCall licenses. 
        /// </summary>
        public int QCRemainingLicenses
        {
            get
            {
                // Can be negative: 10 licences with 12 linked clients gives -2.
                return (_qcLicenses - _qcClients);
            }
        }
        /// <summary>
        /// Load totals of licenses and clients for QC.
        /// </summary>
        public void GetQuickCallLicensingTotals()
        {
            // Both totals are zeroed first, so a failed query leaves 0 rather than stale values.
            _qcClients = 0;
            _qcLicenses = 0;
            // Clients are distinct computer names plus distinct user IDs linked to any button,
            // directly, through the Rec link tables, or through group membership. The inner UNION
            // gives each link either a computer name or a user ID, GROUP BY removes repeats, and
            // each row adds 1 to computers or to users. Two computers and three users give 5.
            // Licences are the clientLimit of the active GG_QC licence that expires later than
            // this time yesterday. If that subquery finds more than one row, the query fails and
            // the catch swallows the error.
            string query = "SELECT SUM( computers) + SUM (users) AS clients, \r\n                    (SELECT clientLimit FROM licInstanceDetails WHERE applicationIdent='GG_QC' AND DATEADD(DAY,-1, GETDATE()) < expiryDate AND isActive=1) AS licenses \r\n                    FROM (\r\n                    SELECT CASE WHEN NOT computerName ='' THEN 1 ELSE 0 END AS computers, CASE WHEN NOT FKUserID ='' THEN 1 ELSE 0 END AS users FROM (\r\n                    SELECT computerName,'' AS fkUserID FROM qcButtON \r\n                    JOIN qcButtONComputerLinks ON qcButtON.buttONID=qcButtONComputerLinks.FKButtONID\r\n                    UNION\r\n                    SELECT '' AS computerName, CONVERT(VARCHAR(36),fkUserID) FROM qcButtON \r\n                    JOIN qcButtONUserLinks ON qcButtON.buttONID=qcButtONUserLinks.FKButtONID\r\n                    UNION\r\n                    SELECT computerName,'' AS fkUserID FROM qcButtON \r\n                    JOIN qcButtONRecComputerLinks ON qcButtON.buttONID=qcButtONRecComputerLinks.FKButtONID\r\n                    UNION\r\n                    SELECT '' AS computerName, CONVERT(VARCHAR(36),fkUserID) FROM qcButtON \r\n                    JOIN qcButtONRecUserLinks ON qcButtON.buttONID=qcButtONRecUserLinks.FKButtONID\r\n                    UNION\r\n                    SELECT '' AS computerName, CONVERT(VARCHAR(36),fkUserID) FROM qcButtON LEFT JOIN qcButtONGroupLinks ON qcButtON.buttONID=qcButtONGroupLinks.FKButtONID\r\n                    JOIN usrGroupMembership ON qcButtONGroupLinks.FKGroupID=usrGroupMembership.FKgroupID\r\n                    ) AS entries\r\n                    GROUP BY computerName,FKuserID\r\n                    ) AS combined";
            try
            {
                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                SqlDataReader dataReader = sqlCommand.ExecuteReader();
                while (dataReader.Read())
                {
                    // A null sum or limit arrives as DBNull, whose empty text fails TryParse and
                    // leaves 0.
                    int.TryParse(dataReader[0].ToString(), out _qcClients);
                    int.TryParse(dataReader[1].ToString(), out _qcLicenses);
                }
                sqlConnection.Close();
                sqlCommand = null;
                GC.Collect();
            }
            catch
            {

            }
        }
        /// <summary>
        /// Gets the current list of users actively licensed to use GigGuard QuickCall.
        /// </summary>
        public List<string> QCUsers
        {
            get
            {
                return _qcUsers;
            }
        }
        /// <summary>
        /// Gets the current list of computers actively licensed to use GigGuard QuickCall.
        /// </summary>
        public List<string> QCComputers
        {
            get
            {
                return _qcComputers;
            }
        }
        /// <summary>
        /// Clears the list of users actively licensed to use GigGuard QuickCall.
        /// </summary>
        public void ClearQCUsers()
        {
            _qcUsers.Clear();
        }
        /// <summary>
        /// Clears the list of computers actively licensed to use GigGuard QuickCall.
        /// </summary>
        public void ClearQCComputers()
        {
            _qcComputers.Clear();
        }
        /// <summary>
        /// Loads the list of users actively licensed to use GigGuard QuickCall.
        /// </summary>
        public void LoadQCClients()
        {
            // Rebuilds both lists from register rows assigned to GG_QC licences, whether or not
            // the licence is active or in date. A row with a username goes to the user list even
            // if it also has a hostname, and rows with neither are skipped. Names are stored as
            // read, with no lower-casing or duplicate removal. A failure leaves the lists empty or
            // partly filled.
            _qcComputers.Clear();
            _qcUsers.Clear();
            string query = "SELECT \r\n                CASE WHEN NOT licLocalRegister.username IS NULL THEN 'user' ELSE\r\n                CASE WHEN NOT licLocalRegister.hostname IS NULL THEN 'computer' ELSE NULL END\r\n                END AS clientType,\r\n                CASE WHEN NOT licLocalRegister.username IS NULL THEN licLocalRegister.username ELSE\r\n                CASE WHEN NOT licLocalRegister.hostname IS NULL THEN licLocalRegister.hostname ELSE NULL END\r\n                END AS clientName FROM licLocalRegister\r\n                JOIN licAssignment ON licLocalRegister.localLicID = licAssignment.fklocalLicID\r\n                JOIN licInstanceDetails ON licAssignment.fkLicID = licInstanceDetails.licID\r\n                WHERE licInstanceDetails.applicationIdent = 'GG_QC'";
            try
            {
                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                SqlDataReader dataReader = sqlCommand.ExecuteReader();
                while (dataReader.Read())
                {
                    if (dataReader[0].ToString().ToLower() == "user") _qcUsers.Add(dataReader[1].ToString());
                    if (dataReader[0].ToString().ToLower() == "computer") _qcComputers.Add(dataReader[1].ToString());
                }
                sqlConnection.Close();
                sqlCommand = null;
                GC.Collect();
            }
            catch
            {

            }
        }
        
        /// <summary>
        /// Rebuilds both lists from the button link tables rather than the licence tables.
        /// Computers come straight from the computer link tables. Users, whether linked directly or
        /// through groups, are turned into account names through active usrAccountLink rows of the
        /// account type whose typeShort is 'AD'. Users with no such account link are left out.
        /// </summary>
        public void LoadQCLinkedUsersAndComputers()
        {
           
            string query = "SELECT computerName,'' AS fkUserID FROM qcButtON \r\nJOIN qcButtONComputerLinks ON qcButtON.buttONID=qcButtONComputerLinks.FKButtONID\r\n\tUNION\r\nSELECT '' AS computerName, CONVERT(VARCHAR(36),username) FROM qcButtON \r\nJOIN qcButtONUserLinks ON qcButtON.buttONID=qcButtONUserLinks.FKButtONID\r\nJOIN usrAccountLink ON qcButtonUserLinks.FKUserID=usrAccountLink.fkUserID AND usrAccountLink.isActive=1 AND FKaccountTypeID=(SELECT TOP 1 accountTypeID FROM sysAccountTypes WHERE typeShort='AD')\r\n\tUNION\r\nSELECT computerName,'' AS fkUserID FROM qcButtON \r\nJOIN qcButtONRecComputerLinks ON qcButtON.buttONID=qcButtONRecComputerLinks.FKButtONID\r\n\tUNION\r\nSELECT '' AS computerName, CONVERT(VARCHAR(36),username) FROM qcButtON \r\nJOIN qcButtONRecUserLinks ON qcButtON.buttONID=qcButtONRecUserLinks.FKButtONID\r\n    JOIN usrAccountLink ON qcButtONRecUserLinks.FKUserID=usrAccountLink.fkUserID AND usrAccountLink.isActive=1 AND FKaccountTypeID=(SELECT TOP 1 accountTypeID FROM sysAccountTypes WHERE typeShort='AD')\r\n\r\n\tUNION\r\nSELECT '' AS computerName, CONVERT(VARCHAR(36),username) FROM qcButtON LEFT JOIN qcButtONGroupLinks ON qcButtON.buttONID=qcButtONGroupLinks.FKButtONID\r\nJOIN usrGroupMembership ON qcButtONGroupLinks.FKGroupID=usrGroupMembership.FKgroupID\r\n    JOIN usrAccountLink ON usrGroupMembership.FKUserID=usrAccountLink.fkUserID AND usrAccountLink.isActive=1 AND FKaccountTypeID=(SELECT TOP 1 accountTypeID FROM sysAccountTypes WHERE typeShort='AD')\r\n                \r\n\t\t\t\t\tUNION\r\nSELECT '' AS computerName, CONVERT(VARCHAR(36),username) FROM qcButtON LEFT JOIN qcButtONRecGroupLinks ON qcButtON.buttONID=qcButtONRecGroupLinks.FKButtONID\r\nJOIN usrGroupMembership ON qcButtONRecGroupLinks.FKGroupID=usrGroupMembership.FKgroupID\r\n    JOIN usrAccountLink ON usrGroupMembership.FKUserID=usrAccountLink.fkUserID AND usrAccountLink.isActive=1 AND FKaccountTypeID=(SELECT TOP 1 accountTypeID FROM sysAccountTypes WHERE typeShort='AD')";


            try
            {
                // The lists are cleared inside the try, so a failure to connect or query leaves
                // them empty.
                _qcComputers.Clear();
                _qcUsers.Clear();
                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                SqlDataReader dataReader = sqlCommand.ExecuteReader();
                while (dataReader.Read())
                {
                    // Each row fills only one of its two columns and leaves the other as ''.
                    // Values are lower-cased before the Contains check, so names that differ only
                    // in case are stored once.
                    if (dataReader[0].ToString() != "")
                    {
                        if (!_qcComputers.Contains(dataReader[0].ToString().ToLower()))
                        {
                            _qcComputers.Add(dataReader[0].ToString().ToLower());
                        }
                    }
                    if (dataReader[1].ToString() != "")
                    {
                        if (!_qcUsers.Contains(dataReader[1].ToString().ToLower()))
                        {
                            _qcUsers.Add(dataReader[1].ToString().ToLower());
                        }
                     }
                }
                sqlConnection.Close();
                sqlCommand = null;
                GC.Collect();
            }
            catch
            {
               
            }
        }

        /// <summary>
        /// Licensed when any active GG_WS licence lies within its install-to-expiry window. No
        /// machine or user is checked and nothing is assigned. It has no try block, so database
        /// errors reach the caller.
        /// </summary>
        public bool CheckForValidWSLicense()
        {
            Boolean returnVal = false;
            string query = "SELECT LicID FROM licInstanceDetails WHERE  applicationIdent='GG_WS' AND isActive=1 AND GETDATE() BETWEEN installDate AND expiryDate";

           

            if (query != "")
            {
                _debug = query;

                SqlConnection sqlConnection = new SqlConnection(_databaseConnection.ConnectionString);
                SqlCommand sqlCommand = new SqlCommand(query, sqlConnection);
                sqlConnection.Open();
                SqlDataReader dataReader = sqlCommand.ExecuteReader();
                while (dataReader.Read())
                {
                    returnVal = true;
                }
                sqlConnection.Close();
                sqlCommand.Dispose();
                dataReader.Dispose();
                sqlConnection.Dispose();
            }
            else
            {
                return false;

            }
            return returnVal;
        }


    }
}
