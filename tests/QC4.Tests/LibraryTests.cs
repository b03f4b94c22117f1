/*
 * Tests the shared library classes. These cover BreezeInConnection reading the connection INI and
 * activation file from temp files, SQLUniversal's connect events, settings, errors and permissions
 * against the stub database, DomainNameSystem on loopback, and ModuleLicensing's checks and
 * totals. The BreezeInConnection tests run on their own. The others join the app collection, whose
 * fixture has started the database, seeded the user and group, and set the current folder that
 * Connected reads connection.ini from. The licensing tests rely on no licence rows being seeded,
 * and clear buttons before and after adding their own.
 */
using System;
using System.IO;
using System.Linq;
using licensing;
using SQL;
using Tallarix;
using Xunit;

namespace QC4.Tests
{
    public class BreezeInConnectionTests
    {
        [Fact]
        public void IniGivesServerAndInstanceAndALaterKeyWins()
        {
            string file = Path.GetTempFileName();
            // Two keys set each property here. The later line wins for Database, sql_server splits
            // at the backslash into Server and Instance, and the line without '=' is skipped
            // without an error.
            File.WriteAllLines(file, new[] { "server=first", "sql_server=HOST\\INST", "database=one", "SQL_DATABASE=two", "button_sounds=sounds", "no equals sign" });
            var ini = new BreezeInConnection { ConnectionFileName = file };
            string loaded = null;
            ini.ConnectionINILoadComplete += (s, e) => loaded = e.Exception;
            ini.LoadSettingsFromIni();
            // Success is reported through the same Exception field of the event args, holding
            // "File Loaded".
            Assert.Equal("File Loaded", loaded);
            Assert.Equal("HOST", ini.Server);
            Assert.Equal("INST", ini.Instance);
            Assert.Equal("two", ini.Database);
            Assert.Equal("sounds", ini.ButtonSoundsPath);

            // Properties survive a reload: with no backslash in sql_server, the Instance from the
            // first load stays INST.
            File.WriteAllLines(file, new[] { "sql_server=ALONE", "database=three" });
            loaded = null;
            ini.LoadSettingsFromIni();
            Assert.Equal("File Loaded", loaded);
            Assert.Equal("ALONE", ini.Server);
            Assert.Equal("INST", ini.Instance);
            Assert.Equal("three", ini.Database);
        }

        [Fact]
        public void MissingIniRaisesConnectionINIError()
        {
            var ini = new BreezeInConnection { ConnectionFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini") };
            string error = null;
            bool loaded = false;
            ini.ConnectionINIError += (s, e) => error = e.Exception;
            ini.ConnectionINILoadComplete += (s, e) => loaded = true;
            ini.LoadSettingsFromIni();
            Assert.Equal("No INI File found", error);
            Assert.False(loaded);
            // With no file, the default instance name stays in place.
            Assert.Equal("BreezeIn", ini.Instance);
        }

        [Fact]
        public void ActivationFileFillsItsPropertiesAndABadNumberRaisesThePassThroughError()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[] { "activationurl:/activate", "activationport:8080", "activationhost:licences", "checkinterval: 300 ", "nolicensecheckinterval:600", "feedbackurl:feedback" });
            var dat = new BreezeInConnection { ActivationFileName = file };
            bool loaded = false;
            dat.ActivationDATLoadComplete += (s, e) => loaded = true;
            dat.LoadActivationSettings();
            Assert.True(loaded);
            Assert.Equal("/activate", dat.ActivationURL);
            Assert.Equal("8080", dat.ActivationPort);
            Assert.Equal("http://licences", dat.ActivationServer);
            Assert.Equal(300, dat.ActivationCheckInterval);
            Assert.Equal(600, dat.ActivationNoLicenseCheckInterval);
            Assert.Equal("http://feedback", dat.FeedbackURL);

            // Lines apply in order until checkinterval fails to parse: the port before it is taken
            // and the url after it is not. The load-complete event is also skipped.
            File.WriteAllLines(file, new[] { "activationport:81", "checkinterval:often", "activationurl:/later" });
            string passThru = null;
            loaded = false;
            dat.ConnectionINIPassThruError += (s, e) => passThru = e.Exception;
            dat.LoadActivationSettings();
            Assert.NotNull(passThru);
            Assert.False(loaded);
            Assert.Equal("81", dat.ActivationPort);
            Assert.Equal("/activate", dat.ActivationURL);
        }
    }

    [Collection("app")]
    public class SQLUniversalTests
    {
        /// <summary>
        /// Connect acts only when given this same value; any other value is ignored without raising
        /// an event, as the next test checks.
        /// </summary>
        public const string Token = "YOUR_CONNECT_TOKEN_HERE";
        private readonly AppFixture _app;
        public SQLUniversalTests(AppFixture app) { _app = app; }

        /// <summary>Connects as the program does, from the connection.ini in the current folder.</summary>
        public static SQLUniversal Connected()
        {
            // Reads connection.ini from the work folder that AppFixture made current.
            var ini = new BreezeInConnection();
            ini.LoadSettingsFromIni();
            var db = new SQLUniversal { DBHostServer = ini.Server, DBHostInstance = ini.Instance, DBHostDatabase = ini.Database };
            db.Connect(Token);
            Assert.True(db.IsConnected);
            return db;
        }

        [Fact]
        public void ConnectRaisesDBConnectedAndWithAFieldLeftEmptyDBFailedConnecting()
        {
            var db = new SQLUniversal { DBHostServer = "127.0.0.1", DBHostInstance = "QC", DBHostDatabase = "QuickCall" };
            int connected = 0, failed = 0;
            db.DBConnected += (s, e) => connected++;
            db.DBFailedConnecting += (s, e) => failed++;
            db.Connect("not the token");
            Assert.Equal(0, connected + failed);
            db.Connect(Token);
            Assert.Equal(1, connected);
            Assert.True(db.IsConnected);
            Assert.True(db.CheckDBConnection());

            // An empty instance makes Connect fail and raise DBFailedConnecting instead.
            db.DBHostInstance = "";
            db.Connect(Token);
            Assert.Equal(1, failed);
            Assert.False(db.IsConnected);

            db.DBHostInstance = "QC";
            // Once the handlers are removed, a successful connect no longer reaches the counter,
            // which stays at 1.
            db.DBConnectedRemoveHandlers();
            db.Connect(Token);
            Assert.Equal(1, connected);
        }

        [Fact]
        public void SettingsSavedInEachFormReadBack()
        {
            SQLUniversal db = Connected();
            // A second save for the same item and host replaces the first value.
            db.SaveSettingValue("Colour", "red", "HOST-A");
            db.SaveSettingValue("Colour", "blue", "HOST-A");
            Assert.Equal("blue", db.GetSettingValue("Colour", "HOST-A"));
            // A missing text setting reads back as an empty string, while a missing binary one
            // reads back as null.
            Assert.Equal("", db.GetSettingValue("Colour", "HOST-B"));
            Assert.Equal("blue", db.GetSettingValueNoHostName("Colour"));

            db.SaveUserSettingValue("Panel", "10,20", "HOST-A", "DOMAIN\\ann");
            // Usernames match regardless of case.
            Assert.Equal("10,20", db.GetUserSettingValue("Panel", "HOST-A", "domain\\ANN"));
            Assert.Equal("", db.GetUserSettingValue("Panel", "HOST-A", "DOMAIN\\bob"));

            // 9000 bytes is above the 8000 that the stub sends without (MAX), so this round trip
            // takes the long-value path.
            byte[] logo = Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray();
            db.SaveSettingValue("Logo", logo, "HOST-A");
            Assert.Equal(logo, db.GetSettingValueBinary("Logo", "HOST-A"));
            Assert.Equal(logo, db.GetSettingValueNoHostNameBinary("Logo"));
            Assert.Null(db.GetSettingValueBinary("Logo", "HOST-B"));
        }

        [Fact]
        public void AFailingCommandRaisesDBParseError()
        {
            SQLUniversal db = Connected();
            DBQueryEventArgs error = null;
            db.DBParseError += (s, e) => error = e;
            // The failure comes back through DBParseError rather than an exception. Its args carry
            // the command text, the database name and Successful set to false.
            db.ExecuteNonQuery("UPDATE noSuchTable SET x=1");
            Assert.NotNull(error);
            Assert.Equal("UPDATE noSuchTable SET x=1", error.SQLCommand);
            Assert.False(error.Successful);
            Assert.Equal("QuickCall", error.Database);
            Assert.Equal("O''Brien", db.SqlSafe("O'Brien"));
        }

        [Fact]
        public void PermissionsAreCheckedWithoutCaseAndCleared()
        {
            var db = new SQLUniversal();
            db.AddPermissions("Admin");
            Assert.True(db.CheckPermissions("ADMIN"));
            Assert.False(db.CheckPermissions("Reception"));
            // Permissions are stored in lower case.
            Assert.Equal(new[] { "admin" }, db.Permissions);
            db.ClearPermissions();
            Assert.False(db.CheckPermissions("admin"));
        }

        [Fact]
        public void DomainNameSystemResolvesAndPingsThisMachine()
        {
            var dns = new DomainNameSystem();
            Assert.True(dns.CheckForDNSRecord("127.0.0.1"));
            Assert.True(dns.PingHost("127.0.0.1"));
            Assert.Equal("127.0.0.1", dns.ResolveIPfromDNS("127.0.0.1"));
            // Names under .invalid never resolve, so the lookup fails and ResolveIPfromDNS gives
            // an empty string.
            Assert.False(dns.CheckForDNSRecord("no-such-host.invalid"));
            Assert.Equal("", dns.ResolveIPfromDNS("no-such-host.invalid"));
        }
    }

    [Collection("app")]
    public class ModuleLicensingTests
    {
        private readonly AppFixture _app;
        public ModuleLicensingTests(AppFixture app) { _app = app; }

        private static ModuleLicensing Licensing(string ident)
        {
            return new ModuleLicensing { InitialisedSQLConnection = SQLUniversalTests.Connected(), ApplicationIdent = ident };
        }

        [Fact]
        public void WithNoLicenceRowEveryCheckRefuses()
        {
            // With no licence row, the main form is loaded but kept fully transparent, and its
            // tray text reports the licence as not valid.
            Assert.Contains("License Not Valid", _app.Ui(() => ((System.Windows.Forms.NotifyIcon)AppFixture.Field(_app.Form, "notifyIcon")).Text));
            Assert.Equal(0.0, _app.Ui(() => _app.Form.Opacity));
            ModuleLicensing program = Licensing("QuickCall4");
            program.CheckForValidQuickCall4License();
            Assert.False(program.IsLicenseValid);
            foreach (string ident in new[] { "GG_QC", "GG_WS" })
            {
                ModuleLicensing module = Licensing(ident);
                module.CheckForValidLicense(true, true, false, false, false);
                Assert.False(module.IsLicenseValid);
            }
        }

        [Fact]
        public void UserScopeCheckRecordsOneLicenceRequestAndStaysNotValid()
        {
            ModuleLicensing module = Licensing("TEST_APP");
            module.CheckForValidLicense(true, false, true, false, false);
            Assert.False(module.IsLicenseValid);
            // A second user-scope check adds no further request row; only one is expected below.
            module.CheckForValidLicense(true, false, true, false, false);
            Assert.False(module.ForceTakeLicense());
            var requests = _app.Query("SELECT username, requestDate FROM licLocalRegister WHERE applicationIdent='TEST_APP'");
            Assert.Equal(1, requests.Rows.Count);
            // The request stores the bare user name, without the domain.
            Assert.Equal(Environment.UserName, requests.Rows[0][0].ToString());
            Assert.NotEqual("", requests.Rows[0][1].ToString());
            Assert.Equal(0, module.AvaliableLicenses);
        }

        [Fact]
        public void TotalsAndListsCountTheComputersAndUsersLinkedToButtons()
        {
            _app.ClearCalls();
            string first = _app.AddButton("First", 1), second = _app.AddButton("Second", 2);
            _app.Execute("INSERT INTO qcButtonComputerLinks (FKButtonID,computerName) VALUES (@p0,'PC-A')", first);
            _app.Execute("INSERT INTO qcButtonRecComputerLinks (FKButtonID,computerName) VALUES (@p0,'PC-B')", second);
            _app.Execute("INSERT INTO qcButtonUserLinks (FKButtonID,FKUserID) VALUES (@p0,@p1)", first, _app.UserID);
            _app.Execute("INSERT INTO qcButtonGroupLinks (FKButtonID,FKGroupID) VALUES (@p0,@p1)", second, _app.GroupID);
            ModuleLicensing module = Licensing("GG_QC");
            module.GetQuickCallLicensingTotals();
            // Three clients: PC-A, PC-B and the one test user. The user is linked both directly
            // and through the Reception group but appears once in QCUsers. With no licences, the
            // remainder is 0 - 3.
            Assert.Equal(3, module.QCClients);
            Assert.Equal(0, module.QCLicenses);
            Assert.Equal(-3, module.QCRemainingLicenses);
            module.LoadQCLinkedUsersAndComputers();
            // Computer and user names come back lower-cased.
            Assert.Equal(new[] { "pc-a", "pc-b" }, module.QCComputers.OrderBy(c => c));
            Assert.Equal(new[] { AppFixture.UserName.ToLower() }, module.QCUsers);
            module.LoadQCClients();
            // LoadQCClients leaves both lists empty here.
            Assert.Empty(module.QCComputers);
            Assert.Empty(module.QCUsers);
            // Clears again so later tests in the collection start with no buttons.
            _app.ClearCalls();
        }
    }
}
