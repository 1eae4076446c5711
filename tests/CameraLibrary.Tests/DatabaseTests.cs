/*
 * Tests the Oracle access layer. A failed connection is logged, and the caller's own list comes
 * back, and a later call tries to connect again. An alarm row enumerates as its single self.
 * OracleDynamicParameters puts parameters on the command in Add order with their types, directions
 * and DBNull for a null value.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using CameraLibrary.Database;
using CameraLibrary.Database.DatabaseObjects;
using Oracle.ManagedDataAccess.Client;
using Xunit;

namespace CameraLibrary.Tests
{
    public class DatabaseTests
    {
        [Fact]
        public async Task FailedConnectionIsLoggedAndTheCallersListComesBack()
        {
            // Nothing listens on this host's Oracle port, so the connection fails.
            Environment.SetEnvironmentVariable("ORACLE_DB_HOST", "127.0.0.1");
            // The variable is set before the requester is created, so it is in place whichever of
            // the two reads it.
            var requester = new OracleDatabaseRequester();
            var own = new List<ClientRequest> { new ClientRequest { RECORDERID = "R1" } };

            var result = requester.ExecuteCommand(DatabaseProcedureName.CHECK_CLIENTREQUESTS, new object[] { null, "LIVE" }, own);

            // Same proves the very list instance is handed back with its entry intact, not a new
            // or emptied list.
            Assert.Same(own, result);
            Assert.Equal("R1", Assert.Single(result).RECORDERID);
            // The path is built the way LogWrite builds it: the Logs folder under the base
            // directory and today's date in the name.
            string log = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Logs", "log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt"));
            // Checks the exact tags FormatLine puts around the module and log type, followed by
            // the message text.
            Assert.Contains("[CAMERA_LIBRARY] [DATABASE] Failed to connect to the databse", log);

            // The next call connects again, now that something listens.
            var listener = new TcpListener(IPAddress.Loopback, 1521);
            listener.Start();
            // Accepting starts before the call, so its connection cannot be missed.
            var attempt = listener.AcceptTcpClientAsync();
            var call = Task.Run(() => requester.ExecuteCommand(DatabaseProcedureName.CHECK_CLIENTREQUESTS, new object[] { null, "LIVE" }, own));
            // If no connection arrives within 20 seconds, the delay wins and Same fails instead of
            // the test hanging.
            Assert.Same(attempt, await Task.WhenAny(attempt, Task.Delay(20000)));
            (await attempt).Close();
            listener.Stop();
            Assert.Same(own, await call);
        }

        [Fact]
        public void AnAlarmRowEnumeratesAsItself()
        {
            var alarm = new AlarmsWithoutVideo { Dvreventid = 7 };
            // Single proves the enumeration yields exactly one item, and Same proves that item is
            // the alarm object itself.
            Assert.Same(alarm, Assert.Single(alarm.Cast<object>()));
        }

        [Fact]
        public void ParametersGoOnTheCommandInCallOrder()
        {
            var parameters = new OracleDynamicParameters();
            parameters.Add("cmycursor", null, OracleDbType.RefCursor, ParameterDirection.InputOutput);
            parameters.Add("sType", "LIVE", OracleDbType.Varchar2, ParameterDirection.Input);
            // A command with no connection is enough, since AddParameters touches only its
            // Parameters collection.
            var command = new OracleCommand();

            ((Dapper.SqlMapper.IDynamicParameters)parameters).AddParameters(command, null);

            Assert.Equal(2, command.Parameters.Count);
            Assert.Equal("cmycursor", command.Parameters[0].ParameterName);
            Assert.Equal(OracleDbType.RefCursor, command.Parameters[0].OracleDbType);
            Assert.Equal(ParameterDirection.InputOutput, command.Parameters[0].Direction);
            // The null given to Add arrives as DBNull.Value.
            Assert.Equal(DBNull.Value, command.Parameters[0].Value);
            Assert.Equal("sType", command.Parameters[1].ParameterName);
            Assert.Equal(OracleDbType.Varchar2, command.Parameters[1].OracleDbType);
            Assert.Equal("LIVE", command.Parameters[1].Value);
        }
    }
}
