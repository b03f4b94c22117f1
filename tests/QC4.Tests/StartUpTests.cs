/*
 * Checks the rows written at the program's startup for this machine and user. There must be one
 * row each in qcLocationLookup and qcRegisterComputer, a qcRegisterUser row carrying the fixture's
 * user ID, one open usrLocation row (logoutTime still NULL), and one signed-in usrLog row.
 */
using System;
using Xunit;

namespace QC4.Tests
{
    [Collection("app")]
    public class StartUpTests
    {
        private readonly AppFixture _app;
        public StartUpTests(AppFixture app) { _app = app; }

        [Fact]
        public void StartUpRegistersTheWorkstationAndTheUser()
        {
            string machine = Environment.MachineName;
            Assert.Equal(1, _app.Query("SELECT * FROM qcLocationLookup WHERE computerName=@p0", machine).Rows.Count);
            Assert.Equal(1, _app.Query("SELECT * FROM qcRegisterComputer WHERE networkName=@p0", machine).Rows.Count);
            var user = _app.Query("SELECT FKUserID FROM qcRegisterUser WHERE username=@p0", AppFixture.UserName);
            Assert.Equal(_app.UserID, user.Rows[0][0].ToString());
            Assert.Equal(1, _app.Query("SELECT * FROM usrLocation WHERE computerName=@p0 AND fkUserID=@p1 AND logoutTime IS NULL", machine, _app.UserID).Rows.Count);
            Assert.Equal(1, _app.Query("SELECT * FROM usrLog WHERE FKUserID=@p0 AND signedIn=1", _app.UserID).Rows.Count);
        }
    }
}
