// Part of the stand-in application server (see Server.cs): one connection's session. It answers
// each operation of IAppServerWcf from the call's input, its own user and company, and one
// in-memory SQLite database that all sessions share; a provider's name is a table's name.
using String = System.String;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using KNmRpremBD.ServiceReference;

namespace AppServer
{
    class Session : IAppServerWcf
    {
        static readonly SqliteConnection Db = Open();

        /// <summary>
        /// Null until a login succeeds.
        /// </summary>
        public String User;
        object company;

        static SqliteConnection Open()
        {
            var db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            var create = db.CreateCommand();
            create.CommandText = "CREATE TABLE SALIDAS (COD_PROG, USUARIO, FECHA); CREATE TABLE PROGRAMAS (COD_PROG, PATH); CREATE TABLE RMT (ID INTEGER PRIMARY KEY, USUARIO, DATOS)";
            create.ExecuteNonQuery();
            return db;
        }

        /// <summary>
        /// The items of values are bound as @p1, @p2, ...
        /// </summary>
        static SqliteCommand Command(String sql, object[] values)
        {
            var command = Db.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; values != null && i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + (i + 1), values[i] ?? DBNull.Value);
            return command;
        }

        /// <summary>
        /// At most count rows (all when count is negative), each an object[]; DBNull can't be
        /// sent, so it goes out as null.
        /// </summary>
        static object[] Rows(SqliteCommand command, int count = -1)
        {
            var rows = new List<object>();
            using (var reader = command.ExecuteReader())
            {
                while (rows.Count != count && reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
            }
            return rows.ToArray();
        }

        static object Scalar(SqliteCommand command)
        {
            var value = command.ExecuteScalar();
            return value is DBNull ? null : value;
        }

        static String Quoted(String name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// The provider's table, where its first column equals @p1.
        /// </summary>
        String WhereKey(String provider)
        {
            object owner = null;
            return Quoted(provider) + " WHERE " + Quoted((String)((object[])AS_GetParams(provider, ref owner))[0]) + " = @p1";
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            var errors = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Command("INSERT INTO " + Quoted(ProviderName) + " VALUES (" + String.Join(", ", row.Select((v, i) => "@p" + (i + 1))) + ")", row).ExecuteNonQuery();
                }
                catch (SqliteException ex)
                {
                    errors.Add(ex.Message);
                }
            }
            ErrorCount = errors.Count;
            return errors.Count == 0 ? null : errors.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            var rows = Rows(Command(String.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Quoted(ProviderName) : CommandText, Params), Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Scalar(Command("SELECT COUNT(*) FROM " + WhereKey(ProviderName), Data.Take(1).ToArray()));
        }

        public object AS_GetProviderNames()
        {
            return String.Join(",", Rows(Command("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null)).Select(r => ((object[])r)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            using (var reader = Command("SELECT * FROM " + Quoted(ProviderName) + " LIMIT 0", null).ExecuteReader())
            {
                return Enumerable.Range(0, reader.FieldCount).Select(i => (object)reader.GetName(i)).ToArray();
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Rows(Command("SELECT * FROM " + WhereKey(ProviderName), new[] { Row }), 1).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            OwnerData = Command(CommandText, Params as object[]).ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            User = null;
            pDataOUT = null;
            pStError = null;
            if (pDataIN == null || pDataIN.Length < 2 || String.IsNullOrEmpty(pDataIN[0] as String) || String.IsNullOrEmpty(pDataIN[1] as String))
            {
                pStError = "A user and a password are required";
                return 1;
            }
            User = (String)pDataIN[0];
            pDataOUT = new object[] { User, DateTime.Now };
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { User, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Command("INSERT INTO SALIDAS VALUES (@p1, @p2, @p3)", new object[] { pStCodProg, User, DateTime.Now }).ExecuteNonQuery();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => Scalar(Command("SELECT PATH FROM PROGRAMAS WHERE COD_PROG = @p1", new[] { p }))).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return Convert.ToInt32(Scalar(Command("INSERT INTO RMT (USUARIO, DATOS) VALUES (@p1, @p2) RETURNING ID", new object[] { User, String.Join(",", pDataIN) })));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            company = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = null;
            try
            {
                pDataOUT = Rows(Command((String)pDataIN[0], pDataIN.Skip(1).ToArray()));
                return 0;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }
    }
}
