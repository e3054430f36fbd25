using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace KNmIcoxyBD.Tests
{
    /// <summary>
    /// Drives KNmIcoxy as a COM client does, against the stand-in application server on this machine.
    /// </summary>
    public class KNmIcoxyTests : IDisposable
    {
        /// <summary>
        /// Kept as a string, the form that both Start and Set_Appserver take. Restart reuses it, so
        /// the client's address stays valid.
        /// </summary>
        string port;
        ServiceHost host;
        /// <summary>
        /// Each fact gets its own client. Dispose_ClosesChannel disposes it, while the class's
        /// Dispose only aborts the host.
        /// </summary>
        KNmIcoxy app = new KNmIcoxy();
        /// <summary>
        /// These are shared out and ref targets for the client's calls. The constructor's login
        /// fills dataOut and error, which ProgramLogin_LogsIn then checks.
        /// </summary>
        object dataOut;
        string error;
        object ownerData;
        int count;

        public KNmIcoxyTests()
        {
            // Port 0 makes the OS pick a free port. The listener is stopped at once so the server
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
            listener.Stop();
            // The database made by earlier facts persists, because Start creates it only when none
            // exists yet.
            host = AppServer.AppServer.Start(port, "admin", "clave");
            app.Set_Appserver("localhost", port);
            // Every fact starts logged in. Facts that need a client without a session create
            // another KNmIcoxy.
            Assert.Equal(0, app.ProgramLogin(new object[] { "admin", "clave" }, out dataOut, out error));
        }

        public void Dispose()
        {
            // Abort drops the open sessions at once instead of waiting for clients to close them.
            host.Abort();
        }

        object[] Sql(string sql, params object[] values)
        {
            object[] pDataIN = new object[values.Length + 1];
            pDataIN[0] = sql;
            values.CopyTo(pDataIN, 1);
            Assert.Equal(0, app.EjecutarSQL(pDataIN, out dataOut, out error));
            return (object[])dataOut;
        }

        void Restart()
        {
            // The old sessions are lost, so the client's next call meets a new server session that
            // is not logged in. The shared database and its tables survive.
            host.Abort();
            host = AppServer.AppServer.Start(port, "admin", "clave");
        }

        /// <summary>
        /// Holds the stand-in server's database for longer than the client waits, so that call
        /// times out while the server still runs it afterwards, and checks that call's error.
        /// </summary>
        void TimesOut(Action call)
        {
            // Reflection reaches the server's static connection, the object Query locks, and the
            // client's com field, cast to IContextChannel so its OperationTimeout can be cut to
            // one second for the rest of the fact.
            object db = typeof(AppServer.AppServer).GetField("db", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            ((IContextChannel)typeof(KNmIcoxy).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app)).OperationTimeout = TimeSpan.FromSeconds(1);
            ManualResetEvent held = new ManualResetEvent(false);
            // The holder keeps the lock for two seconds, twice the timeout.
            Thread holder = new Thread(() => { lock (db) { held.Set(); Thread.Sleep(2000); } });
            holder.Start();
            // Waiting on held makes sure the lock is taken before the call starts. Otherwise the
            // call could get the lock first and finish in time.
            held.WaitOne();
            // The client turns the TimeoutException into a COMException whose message starts with
            // the exception's type name. The server still runs the call once the lock is free, and
            // the callers check that afterwards.
            Assert.Matches(@"^System\.TimeoutException *El tiempo de inactividad", Assert.Throws<COMException>(call).Message);
            // Returns only after the holder has released the lock.
            holder.Join();
        }

        [Fact]
        public void ProgramLogin_LogsIn()
        {
            // On success the server puts the user name in dataOut and leaves error null.
            Assert.Equal(new object[] { "admin" }, dataOut);
            Assert.Null(error);
        }

        [Fact]
        public void EjecutarSQL_BindsParametersAndReadsRows()
        {
            Sql("CREATE TABLE sql_t (a, b)");
            Sql("INSERT INTO sql_t VALUES (@p1, @p2)", 7, "siete");
            // SQLite reads integers back as long, so the 7 that was bound returns as 7L.
            Assert.Equal(new object[] { new object[] { 7L, "siete" } }, Sql("SELECT * FROM sql_t"));
            // An SQL error comes back as result 1 with its message in error, not as an exception.
            Assert.Equal(1, app.EjecutarSQL(new object[] { "SELECT * FROM no_existe" }, out dataOut, out error));
            Assert.Contains("no_existe", error);
            TimesOut(() => app.EjecutarSQL(new object[] { "INSERT INTO sql_t VALUES (8, 'ocho')" }, out dataOut, out error));
            // The insert timed out on the client but still ran on the server, so exactly one row
            // with a = 8 exists.
            Assert.Equal(new object[] { new object[] { 1L } }, Sql("SELECT COUNT(*) FROM sql_t WHERE a = 8"));
        }

        [Fact]
        public void AS_Execute_RunsCommand()
        {
            Sql("CREATE TABLE exec_t (a, b)");
            object parameters = new object[] { 1, "uno" };
            // parameters is an object[] here, so its items bind as @p1 and @p2.
            app.AS_Execute("exec_t", "INSERT INTO exec_t VALUES (@p1, @p2)", ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L, "uno" } }, Sql("SELECT * FROM exec_t"));
        }

        [Fact]
        public void AS_ApplyUpdates_InsertsRowsAndReturnsRefused()
        {
            Sql("CREATE TABLE upd_t (a PRIMARY KEY, b)");
            object delta = new object[] { new object[] { 1, "uno" }, new object[] { 1, "otro" }, new object[] { 1, "mas" }, new object[] { 2, "dos" } };
            // With MaxErrors 0, (1, uno) is inserted. (1, otro) breaks the primary key and is
            // refused, and 1 refused > 0 stops the loop, so (1, mas) and (2, dos) are never tried.
            object refused = app.AS_ApplyUpdates("upd_t", delta, 0, out count, ref ownerData);
            Assert.Equal(1, count);
            // Refused rows come back as they were sent, with int values rather than the long that
            // a read gives.
            Assert.Equal(new object[] { new object[] { 1, "otro" } }, refused);
            // When no row is refused the server returns null, which reaches the COM client as
            // DBNull.Value.
            Assert.Equal(DBNull.Value, app.AS_ApplyUpdates("upd_t", new object[] { new object[] { 3, "tres" } }, -1, out count, ref ownerData));
            Assert.Equal(0, count);
            // Only 1 and 3 are stored, because 2 was never tried.
            Assert.Equal(new object[] { 1L, 3L }, Array.ConvertAll(Sql("SELECT a FROM upd_t"), row => ((object[])row)[0]));
            TimesOut(() => app.AS_ApplyUpdates("upd_t", new object[] { new object[] { 4, "cuatro" } }, -1, out count, ref ownerData));
            // The timed-out update is still applied, so 4 joins the table.
            Assert.Equal(new object[] { 1L, 3L, 4L }, Array.ConvertAll(Sql("SELECT a FROM upd_t"), row => ((object[])row)[0]));
        }

        [Fact]
        public void AS_GetRecords_ReadsTableUpToCount()
        {
            Sql("CREATE TABLE rec_t (a); INSERT INTO rec_t VALUES (1), (2), (3)");
            object parameters = DBNull.Value;
            // A null command text reads the whole table here, as an empty one does on the server.
            // A count of 2 stops the read after two of the three rows.
            object rows = app.AS_GetRecords("rec_t", 2, out count, 0, null, ref parameters, ref ownerData);
            Assert.Equal(new object[] { new object[] { 1L }, new object[] { 2L } }, rows);
            Assert.Equal(2, count);
        }

        [Fact]
        public void AS_GetRecords_SendsParamsAsTheCodeSays()
        {
            object parameters = DBNull.Value;
            // With DBNull parameters, @p1 is bound to an empty string and parameters comes back as
            // "".
            Assert.Equal(new object[] { new object[] { "" } }, app.AS_GetRecords("", -1, out count, 0, "SELECT @p1", ref parameters, ref ownerData));
            Assert.Equal("", parameters);
            parameters = 5;
            // A single value binds as @p1 and reads back as a long. An array binds item by item.
            Assert.Equal(new object[] { new object[] { 5L } }, app.AS_GetRecords("", -1, out count, 0, "SELECT @p1", ref parameters, ref ownerData));
            parameters = new object[] { 1, "b" };
            Assert.Equal(new object[] { new object[] { 1L, "b" } }, app.AS_GetRecords("", -1, out count, 0, "SELECT @p1, @p2", ref parameters, ref ownerData));
        }

        [Fact]
        public void AS_GetProviderNames_ListsTables()
        {
            Sql("CREATE TABLE prov_t (a)");
            // The names come back as one comma-joined string.
            Assert.Contains("prov_t", ((string)app.AS_GetProviderNames()).Split(','));
        }

        [Fact]
        public void AS_GetParams_ListsColumns()
        {
            Sql("CREATE TABLE par_t (codigo, nombre)");
            // Column names come back in declared order.
            Assert.Equal(new object[] { "codigo", "nombre" }, app.AS_GetParams("par_t", ref ownerData));
        }

        [Fact]
        public void AS_RowRequest_FindsRowByFirstColumn()
        {
            Sql("CREATE TABLE row_t (codigo, nombre); INSERT INTO row_t VALUES (1, 'uno'), (2, 'dos')");
            // The row is matched on its first column, codigo. The value 9 matches no row, so the
            // call gives null.
            Assert.Equal(new object[] { 2L, "dos" }, app.AS_RowRequest("row_t", 2, 0, ref ownerData));
            Assert.Null(app.AS_RowRequest("row_t", 9, 0, ref ownerData));
        }

        [Fact]
        public void AS_DataRequest_ReturnsFirstValue()
        {
            // Only the first value of the first row is returned: 3 and 4 bound as @p1 and @p2 give
            // 12, a long.
            Assert.Equal(12L, app.AS_DataRequest("", new object[] { "SELECT @p1 * @p2", 3, 4 }));
            Assert.Null(app.AS_DataRequest("", DBNull.Value));
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsServerTime()
        {
            // A minute either side is allowed, since server and client read the clock separately
            // within this one process.
            Assert.InRange(app.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresa_IsSeenByGeneric()
        {
            // The company is kept in the session. Generic returns user, company and then its
            // input, with the input's length as its result.
            app.AsignaEmpresa(new object[] { "EMP01" });
            Assert.Equal(1, app.Generic(new object[] { "x" }, out dataOut));
            Assert.Equal(new object[] { "admin", "EMP01", "x" }, dataOut);
        }

        [Fact]
        public void ActualizarSalidas_RecordsExit()
        {
            app.ActualizarSalidas("PRG42");
            // Contains is used rather than a count, because the salidas table lives for the whole
            // process.
            Assert.Contains(Sql("SELECT usuario, programa FROM salidas"), row => "PRG42".Equals(((object[])row)[1]));
        }

        [Fact]
        public void BuscarPathProgramaArreglo_ReturnsPaths()
        {
            app.BuscarPathProgramaArreglo(new object[] { "NOM01" }, "-p", "A", "admin", out dataOut);
            // Each code becomes the server's working directory joined with code.exe, then a space
            // and the parameter string. Server and test share that directory here.
            Assert.Equal(new object[] { Path.Combine(Environment.CurrentDirectory, "NOM01.exe") + " -p" }, dataOut);
        }

        [Fact]
        public void GenerarRMT_CountsRows()
        {
            // Counts are checked relative to the first call, because rmt keeps rows from earlier
            // facts in this process.
            int before = app.GenerarRMT(new object[] { "a", 1 });
            Assert.Equal(before + 1, app.GenerarRMT(new object[] { "b", 2 }));
            // Each call stores its input joined by commas, so { "b", 2 } is stored as "b,2".
            Assert.Contains(Sql("SELECT datos FROM rmt"), row => "b,2".Equals(((object[])row)[0]));
        }

        [Fact]
        public void Dispose_ClosesChannel()
        {
            app.Dispose();
            // After Dispose any call fails with a COMException, even though the server still runs.
            Assert.Throws<COMException>(() => app.BuscarFechaServidor());
        }

        [Fact]
        public void RetryingCalls_ReconnectAndLogInAgain()
        {
            Sql("CREATE TABLE re_t (a); INSERT INTO re_t VALUES (1)");
            // Restart drops the session, yet the read succeeds, so the client reconnects and logs
            // in again on its own. The row survives because the database is shared.
            Restart();
            object parameters = DBNull.Value;
            Assert.Equal(new object[] { new object[] { 1L } }, app.AS_GetRecords("re_t", -1, out count, 0, "", ref parameters, ref ownerData));
        }

        [Fact]
        public void NonRetryingCalls_ReportDropWithInactivityMessage()
        {
            KNmIcoxy other = new KNmIcoxy();
            other.Set_Appserver("localhost", port);
            // other's login gives it a session too, which Restart drops along with app's.
            other.ProgramLogin(new object[] { "admin", "clave" }, out dataOut, out error);
            Restart();
            // Generic and BuscarFechaServidor do not recover. Each fails with a COMException whose
            // message starts with an exception type name and carries the inactivity text.
            COMException generic = Assert.Throws<COMException>(() => app.Generic(new object[] { "x" }, out dataOut));
            Assert.Matches(@"^System\.[\w.]+Exception" + "El tiempo de inactividad", generic.Message);
            COMException fecha = Assert.Throws<COMException>(() => other.BuscarFechaServidor());
            // The two patterns differ in what stands between the type name and the text: nothing
            // for Generic, and two spaces for BuscarFechaServidor.
            Assert.Matches(@"^System\.[\w.]+Exception  El tiempo de inactividad", fecha.Message);
        }

        [Fact]
        public void LoginErrors()
        {
            KNmIcoxy other = new KNmIcoxy();
            other.Set_Appserver("localhost", port);
            // Without a login, the server's fault message reaches the client unchanged as the
            // COMException message.
            Assert.Equal("Debe ingresar con su usuario y clave antes de continuar", Assert.Throws<COMException>(() => other.BuscarFechaServidor()).Message);
            // A wrong password gives 1, with the server's message in error.
            Assert.Equal(1, other.ProgramLogin(new object[] { "admin", "mala" }, out dataOut, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
            host.Abort();
            // The host is aborted and not restarted, yet ProgramLogin is asserted to return 0 with
            // a non-empty error.
            Assert.Equal(0, other.ProgramLogin(new object[] { "admin", "clave" }, out dataOut, out error));
            Assert.NotEmpty(error);
        }
    }
}
