/*
 * These tests drive a KNmRprem client against a server that the class starts once on a free port,
 * and check return codes, out values and COMException messages. Connect and LoggedIn build
 * clients. Sql and Records wrap the two query paths and assert success. Every client needs
 * Set_Appserver before any call and ProgramLogin before session calls. All tests share one server
 * database, so each test creates its own table name.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace KNmRpremBD.Tests
{
    /// <summary>
    /// Drives KNmRprem as the COM host does, against the stand-in server started in-process with
    /// an idle time of three seconds.
    /// </summary>
    public class KNmRpremTests
    {
        /// <summary>
        /// The port argument of 0 lets the server choose a free port. The static initializer runs
        /// once, so every test talks to the same server and data.
        /// </summary>
        static readonly int Port = AppServer.Server.Start(0, 3);

        static KNmRprem Connect()
        {
            var knm = new KNmRprem();
            knm.Set_Appserver("127.0.0.1:" + Port, "KNmRprem");
            return knm;
        }

        /// <summary>
        /// A successful login returns 0 and echoes the user name as the first element of data_out.
        /// Later assertions compare against that name.
        /// </summary>
        static KNmRprem LoggedIn()
        {
            var knm = Connect();
            object data_out;
            String error;
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "secreto" }, out data_out, out error));
            Assert.Equal("ana", ((object[])data_out)[0]);
            return knm;
        }

        /// <summary>
        /// This counts established TCP connections machine-wide whose remote port is the server's.
        /// Callers only compare two counts taken around an action.
        /// </summary>
        static int OpenConnections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == Port && c.State == TcpState.Established);
        }

        static object[] Sql(KNmRprem knm, params object[] data_in)
        {
            object data_out;
            String error;
            Assert.Equal(0, knm.EjecutarSQL(data_in, out data_out, out error));
            return (object[])data_out;
        }

        /// <summary>
        /// A count of -1 asks for every row, while 1 limits the result to one row. recsOut must
        /// match the array length, and owner is always passed as null.
        /// </summary>
        static object[] Records(KNmRprem knm, String provider, int count, String commandText, ref object param)
        {
            int recsOut;
            object owner = null;
            var rows = (object[])knm.AS_GetRecords(provider, count, out recsOut, 0, commandText, ref param, ref owner);
            Assert.Equal(rows.Length, recsOut);
            return rows;
        }

        [Fact]
        public void CallsBeforeSetAppserverFailAsCOMException()
        {
            var knm = new KNmRprem();
            object param = DBNull.Value, owner = null;
            // With no server set, calls throw COMException instead of returning an error code.
            Assert.Throws<COMException>(() => knm.AS_GetRecords("T", -1, out _, 0, "", ref param, ref owner));
            Assert.Throws<COMException>(() => knm.EjecutarSQL(new object[] { "SELECT 1" }, out _, out _));
        }

        [Fact]
        public void LoginIsRefusedWithoutPasswordAndCallsWithoutLoginFail()
        {
            var knm = Connect();
            Assert.Contains("No session is logged in", Assert.Throws<COMException>(() => knm.BuscarFechaServidor()).Message);
            object data_out;
            String error;
            // A login refusal is reported through the return value 1 and the error text, not by
            // throwing.
            Assert.Equal(1, knm.ProgramLogin(new object[] { "ana", "" }, out data_out, out error));
            Assert.Equal("A user and a password are required", error);
            Assert.Equal("No session is logged in", Assert.Throws<COMException>(() => knm.GenerarRMT(new object[] { "x" })).Message);
            knm.Dispose();
        }

        [Fact]
        public void SetAppserverAgainLogsInOnANewConnectionAndReleasesTheOldOne()
        {
            var knm = LoggedIn();
            // The count is taken after the first login. Equality after the second login means the
            // first connection was closed rather than kept open.
            var open = OpenConnections();
            knm.Set_Appserver("127.0.0.1:" + Port, "KNmRprem");
            object data_out;
            String error;
            Assert.Equal(0, knm.ProgramLogin(new object[] { "ana", "secreto" }, out data_out, out error));
            Assert.Equal(open, OpenConnections());
            knm.Dispose();
        }

        [Fact]
        public void EjecutarSQLRunsWithParametersAndReportsErrors()
        {
            var knm = LoggedIn();
            Sql(knm, "CREATE TABLE SQL_T (ID, NAME)");
            Sql(knm, "INSERT INTO SQL_T VALUES (@p1, @p2), (@p3, @p4)", 1, "uno", 2, "dos");
            var rows = Sql(knm, "SELECT * FROM SQL_T ORDER BY ID");
            // Integer parameters come back as 64-bit values, hence 1L and 2L.
            Assert.Equal(new object[] { new object[] { 1L, "uno" }, new object[] { 2L, "dos" } }, rows);
            object data_out;
            String error;
            // An SQL failure returns 1 and carries the server's message in error, with no
            // exception.
            Assert.Equal(1, knm.EjecutarSQL(new object[] { "SELECT * FROM NO_T" }, out data_out, out error));
            Assert.Contains("no such table", error);
            knm.Dispose();
        }

        [Fact]
        public void ProviderCallsReadWriteAndDescribeATable()
        {
            var knm = LoggedIn();
            // One call may hold several statements separated by semicolons.
            Sql(knm, "CREATE TABLE PROV_T (ID, NAME); INSERT INTO PROV_T VALUES (1, 'uno'), (2, 'dos')");
            object param = DBNull.Value, owner = null;
            Assert.Equal(2, Records(knm, "PROV_T", -1, null, ref param).Length);
            Assert.Single(Records(knm, "PROV_T", 1, null, ref param));

            int errors;
            var delta = new object[] { new object[] { 3, "tres" }, new object[] { 4, "cuatro" } };
            // Each delta row is inserted, the call returns DBNull, and errors stays 0.
            Assert.Equal(DBNull.Value, knm.AS_ApplyUpdates("PROV_T", delta, 0, out errors, ref owner));
            Assert.Equal(0, errors);
            param = 3;
            Assert.Equal(new object[] { new object[] { "tres" } }, Records(knm, "PROV_T", -1, "SELECT NAME FROM PROV_T WHERE ID = @p1", ref param));
            // An empty command text reads the whole table, giving the two original rows plus the
            // two applied ones, 4 in all.
            Assert.Equal(4, Records(knm, "PROV_T", -1, "", ref param).Length);

            Assert.Contains("PROV_T", ((String)knm.AS_GetProviderNames()).Split(','));
            Assert.Equal(new object[] { "ID", "NAME" }, knm.AS_GetParams("PROV_T", ref owner));
            Assert.Equal(new object[] { 2L, "dos" }, knm.AS_RowRequest("PROV_T", 2, 0, ref owner));
            // The tests expect the number of rows whose first column equals the given value, so
            // the array holding 4 matches one row.
            Assert.Equal(1L, knm.AS_DataRequest("PROV_T", new object[] { 4 }));

            param = new object[] { "mas", 2 };
            knm.AS_Execute("PROV_T", "UPDATE PROV_T SET NAME = NAME || @p1 WHERE ID > @p2", ref param, ref owner);
            // owner receives the affected-row count: IDs 3 and 4 are greater than 2.
            Assert.Equal(2, owner);
            Assert.Equal(new object[] { new object[] { "tresmas" }, new object[] { "cuatromas" } }, Sql(knm, "SELECT NAME FROM PROV_T WHERE ID > 2 ORDER BY ID"));
            knm.Dispose();
        }

        [Fact]
        public void SessionCallsAnswerForTheLoggedInUser()
        {
            var knm = LoggedIn();
            knm.AsignaEmpresa(new object[] { "EMP1" });
            object data_out;
            Assert.Equal(2, knm.Generic(new object[] { "a", "b" }, out data_out));
            // data_out is the user and the company set by AsignaEmpresa, followed by the inputs.
            // The return value is the input count.
            Assert.Equal(new object[] { "ana", "EMP1", "a", "b" }, data_out);

            // The server date must fall within a minute of the local clock.
            Assert.InRange(knm.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

            knm.ActualizarSalidas("PROG_SALIDA");
            Assert.Equal(new object[] { new object[] { "ana" } }, Sql(knm, "SELECT USUARIO FROM SALIDAS WHERE COD_PROG = 'PROG_SALIDA'"));

            Sql(knm, "INSERT INTO PROGRAMAS VALUES ('P1', '/bin/p1'), ('P2', '/bin/p2')");
            knm.BuscarPathProgramaArreglo(new object[] { "P2", "P1", "NONE" }, "", "", "ana", out data_out);
            // Paths come back in request order, and an unknown code yields null.
            Assert.Equal(new object[] { "/bin/p2", "/bin/p1", null }, data_out);

            var first = knm.GenerarRMT(new object[] { "r", 1 });
            Assert.Equal(first + 1, knm.GenerarRMT(new object[] { "r", 2 }));
            Assert.Equal(new object[] { new object[] { "ana", "r,1" } }, Sql(knm, "SELECT USUARIO, DATOS FROM RMT WHERE ID = @p1", first));

            knm.Dispose();
            // After Dispose, the same session calls throw.
            Assert.Throws<COMException>(() => knm.BuscarFechaServidor());
        }

        [Fact]
        public void ArgumentsAreShapedAsTheCodeSays()
        {
            var knm = LoggedIn();
            object param = DBNull.Value;
            // A DBNull parameter binds @p1 as an empty string. In each case param is set to ""
            // after the call.
            Assert.Equal(new object[] { new object[] { "" } }, Records(knm, "", -1, "SELECT @p1", ref param));
            Assert.Equal("", param);
            param = 7;
            Assert.Equal(new object[] { new object[] { 7L } }, Records(knm, "", -1, "SELECT @p1", ref param));
            Assert.Equal("", param);
            param = new object[] { 1, "b" };
            // An array parameter binds its elements positionally to @p1 and @p2.
            Assert.Equal(new object[] { new object[] { 1L, "b" } }, Records(knm, "", -1, "SELECT @p1, @p2", ref param));
            Assert.Equal("", param);

            Sql(knm, "CREATE TABLE SHAPE_T (ID); INSERT INTO SHAPE_T VALUES (''), (''), ('x')");
            // DBNull is matched as an empty string, so the two '' rows count and 'x' does not.
            Assert.Equal(2L, knm.AS_DataRequest("SHAPE_T", DBNull.Value));
            knm.Dispose();
        }

        [Fact]
        public void AfterTheIdleTimeSomeCallsLogInAgainAndOthersReportIt()
        {
            var clients = Enumerable.Range(0, 5).Select(i => LoggedIn()).ToArray();
            // Sleeping four seconds exceeds the server's idle time for every client.
            Thread.Sleep(4000);

            object param = new object[] { 5 }, owner = null;
            // The Records and Sql paths log in again and still return the selected value.
            Assert.Equal(new object[] { new object[] { 5L } }, Records(clients[0], "", -1, "SELECT @p1", ref param));
            Assert.Equal(new object[] { new object[] { 6L } }, Sql(clients[1], "SELECT @p1", 6));
            object data_out;
            // Generic and BuscarFechaServidor instead throw with the idle-time message.
            Assert.Contains("El tiempo de inactividad", Assert.Throws<COMException>(() => clients[2].Generic(new object[0], out data_out)).Message);
            Assert.Contains("El tiempo de inactividad", Assert.Throws<COMException>(() => clients[3].BuscarFechaServidor()).Message);
            // AS_Execute also throws after the idle time.
            Assert.Throws<COMException>(() => clients[4].AS_Execute("", "SELECT 1", ref param, ref owner));
            foreach (var knm in clients)
                knm.Dispose();
        }
    }
}
