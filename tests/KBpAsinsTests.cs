using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace KBpAsinsBD.Tests
{
    /// <summary>
    /// Each job through KBpAsins as the desktop program calls it, against the stand-in server.
    /// </summary>
    public class KBpAsinsTests : IClassFixture<AppServerFixture>
    {
        /// <summary>
        /// xUnit creates this once for the class and passes it to each constructor, so every fact
        /// talks to the same server process and its rows.
        /// </summary>
        private readonly AppServerFixture server;
        /// <summary>
        /// Passed by ref as OwnerData in every provider call; the tests never assign it themselves.
        /// </summary>
        private object owner;

        public KBpAsinsTests(AppServerFixture server) => this.server = server;

        private KBpAsins Connected(string port = null)
        {
            var client = new KBpAsins();
            client.Set_Appserver("localhost", port ?? server.Port);
            return client;
        }

        private KBpAsins LoggedIn(string port = null)
        {
            var client = Connected(port);
            // The user name "ana" is what the server later puts first in EjecutarSQL output, which
            // shows which session answered.
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreto" }, out _, out _));
            return client;
        }

        [Fact]
        public void ProgramLogin_AnswersWithServerData_RefusalText_OrConnectionError()
        {
            using var client = Connected();
            // An empty password makes the server return 1 with "Password missing", and both are
            // expected to reach the caller unchanged.
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "" }, out _, out string refused));
            Assert.Equal("Password missing", refused);
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreto" }, out object data, out _));
            Assert.Equal(new object[] { "ana" }, data);

            // Nothing listens on a freshly freed port, so the login cannot connect; the fact
            // expects 0 as both the result and the data, with the failure shown only in the error
            // text.
            var offline = new KBpAsins();
            offline.Set_Appserver("localhost", AppServerFixture.FreePort());
            Assert.Equal(0, offline.ProgramLogin(new object[] { "ana", "secreto" }, out object none, out string error));
            Assert.Equal(0, none);
            Assert.NotEmpty(error);
        }

        [Fact]
        public void ProviderReads_ReturnRowsAndSendParamsAsArray()
        {
            using var client = LoggedIn();
            object single = 5, noParams = DBNull.Value;
            client.AS_ApplyUpdates("READS", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out _, ref owner);

            // Count 0 makes the server take every row, so both rows written above come back and
            // RecsOut is 2.
            var rows = client.AS_GetRecords("READS", 0, out int count, 0, null, ref single, ref owner);
            Assert.Equal(2, count);
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, rows);
            // The server printed [5] and "" where 5 and null were passed, so the client is
            // expected to wrap a scalar Params in a one-element array, send a null command text as
            // an empty string, and return Params to the caller as an empty string.
            Assert.Equal("", single);
            Assert.True(server.Received("AS_GetRecords \"READS\" 0 \"\" [5]"));
            Assert.Equal(new object[] { 5 }, client.AS_GetParams("READS", ref owner));

            // DBNull as Params reaches the server as a one-element array holding an empty string,
            // which the next line reads back.
            client.AS_GetRecords("READS", 0, out _, 0, "", ref noParams, ref owner);
            Assert.Equal(new object[] { "" }, client.AS_GetParams("READS", ref owner));
            Assert.Contains("READS", ((string)client.AS_GetProviderNames()).Split(','));
            // The server echoes Data, so DBNull shows up as [""] here too; AS_RowRequest likewise
            // echoes the row.
            Assert.Equal(new object[] { "" }, client.AS_DataRequest("READS", DBNull.Value));
            Assert.Equal("fila", client.AS_RowRequest("READS", "fila", 0, ref owner));
        }

        [Fact]
        public void ProviderWrites_ApplyUpdatesAndExecute()
        {
            using var client = LoggedIn();
            object commandParams = new object[] { "p1" };
            // The server returns null from AS_ApplyUpdates; the caller is expected to see
            // DBNull.Value instead.
            Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("WRITES", new object[] { new object[] { 3 } }, 0, out int errors, ref owner));
            Assert.Equal(0, errors);
            client.AS_Execute("WRITES", "DELETE", ref commandParams, ref owner);
            Assert.Equal(new object[] { "p1" }, client.AS_GetParams("WRITES", ref owner));
        }

        [Fact]
        public void TimedOutWrites_AreReported_NotSentAgain()
        {
            // The server applies each write and answers after the client's one-minute timeout.
            using var slow = new AppServerFixture("65");
            // Three clients, each with its own session, so the reader is not queued behind the two
            // waiting writes.
            KBpAsins updates = LoggedIn(slow.Port), sql = LoggedIn(slow.Port), reader = LoggedIn(slow.Port);
            object noParams = DBNull.Value;

            // Both writes run at once, so the fact waits about one timeout rather than two; each
            // must fail with a COMException whose message begins with the timeout exception's type
            // name.
            var update = Task.Run(() => Assert.Throws<COMException>(() => updates.AS_ApplyUpdates("TIMEOUT", new object[] { new object[] { 4 } }, 0, out _, ref owner)));
            var statement = Task.Run(() => Assert.Throws<COMException>(() => sql.EjecutarSQL(new object[] { "UPDATE t" }, out _, out _)));
            Assert.StartsWith("System.TimeoutException", update.Result.Message);
            Assert.StartsWith("System.TimeoutException", statement.Result.Message);
            // The server adds the row before it sleeps, so exactly one row means the timed-out
            // update was applied once; a retry would have added it again.
            reader.AS_GetRecords("TIMEOUT", 0, out int count, 0, "", ref noParams, ref owner);
            Assert.Equal(1, count);
        }

        [Fact]
        public void EjecutarSQL_AnswersWithServerOutput()
        {
            using var client = LoggedIn();
            Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT 1" }, out object data, out string error));
            // The server puts the session's user before the input, so "ana" shows the call ran in
            // the logged-in session.
            Assert.Equal(new object[] { "ana", "SELECT 1" }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void Generic_SendsDBNullAsEmptyString()
        {
            using var client = LoggedIn();
            // DBNull reaches the server as [""]; it echoes that array and returns its length, 1.
            Assert.Equal(1, client.Generic(DBNull.Value, out object data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsServerClock()
        {
            using var client = LoggedIn();
            Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ProgramCalls_ReachTheServer()
        {
            using var client = LoggedIn();
            client.ActualizarSalidas("PRG01");
            client.BuscarPathProgramaArreglo(new object[] { "PRG01" }, "", "A", "ana", out object path);
            Assert.Equal(new object[] { "PRG01", "", "A", "ana" }, path);
            Assert.Equal(2, client.GenerarRMT(new object[] { "RMT", 2026 }));
            client.AsignaEmpresa(new object[] { "EMP01" });
            // These two jobs return nothing, so the fact checks the server's printed lines, where
            // strings are quoted and arrays bracketed; Received polls up to five seconds because
            // output is read asynchronously.
            Assert.True(server.Received("ActualizarSalidas \"PRG01\""));
            Assert.True(server.Received("AsignaEmpresa [\"EMP01\"]"));
        }

        [Fact]
        public void ServerRefusal_SurfacesAsCOMExceptionWithServerMessage()
        {
            using var client = Connected();
            // Without a login the server throws a FaultException naming the operation, expected
            // here as a COMException carrying that text.
            var refusal = Assert.Throws<COMException>(() => client.BuscarFechaServidor());
            Assert.Contains("has not logged in", refusal.Message);
        }

        [Fact]
        public void DroppedConnection_ReplaysLoginAndRetries_OnlyWhereCoded()
        {
            using KBpAsins reads = LoggedIn(), sql = LoggedIn();
            KBpAsins execute = LoggedIn(), generic = LoggedIn();
            // Killing and restarting the process drops every session and empties the providers.
            server.Restart();
            object noParams = DBNull.Value;

            // Succeeding with 0 rows means the client reconnected and replayed its login, since
            // the restarted server answers only a logged-in session.
            reads.AS_GetRecords("RECONNECT", 0, out int count, 0, "", ref noParams, ref owner);
            Assert.Equal(0, count);
            // EjecutarSQL is expected to recover the same way; "ana" in the output shows the
            // replayed login.
            Assert.Equal(0, sql.EjecutarSQL(new object[] { "SELECT 1" }, out object data, out _));
            Assert.Equal(new object[] { "ana", "SELECT 1" }, data);
            // AS_Execute and Generic are expected to fail rather than reconnect.
            Assert.Throws<COMException>(() => execute.AS_Execute("RECONNECT", "DELETE", ref noParams, ref owner));
            Assert.Throws<COMException>(() => generic.Generic(DBNull.Value, out _));
        }

        [Fact]
        public void Dispose_ClosesOpenChannel_AndAbortsFaultedOne()
        {
            var open = LoggedIn();
            open.Dispose();
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => open.Generic(DBNull.Value, out _)).Message);

            // The login targets a port with nothing listening; the fact passes only if Dispose
            // then returns without throwing.
            var faulted = new KBpAsins();
            faulted.Set_Appserver("localhost", AppServerFixture.FreePort());
            faulted.ProgramLogin(new object[] { "ana", "secreto" }, out _, out _);
            faulted.Dispose();
        }
    }
}
