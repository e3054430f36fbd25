// Stand-in for the application server that implements IKNmIcoxyWCF: it serves the contract over
// net.tcp and keeps its data in one in-memory SQLite database for the life of the process.
using KactusDiscovery;
using KNmIcoxyBD.ServiceReference;
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class AppServer : IKNmIcoxyWCF
    {
        static SqliteConnection db;
        static string g_user;
        static string g_password;
        static string g_folder;
        string user;
        object company;

        static void Main(string[] args)
        {
            ServiceHost host = Start(args[0], args[1], args[2]);
            Console.WriteLine(host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Hosts the contract at net.tcp://localhost:port/IKNmIcoxyWCF for the given user and password.
        /// </summary>
        public static ServiceHost Start(string port, string user, string password)
        {
            g_user = user;
            g_password = password;
            g_folder = Environment.CurrentDirectory;
            if (db == null)
            {
                db = new SqliteConnection("Data Source=:memory:");
                db.Open();
                Query("CREATE TABLE salidas (usuario, programa, fecha); CREATE TABLE rmt (datos)", null);
            }
            ServiceHost host = new ServiceHost(typeof(AppServer));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IKNmIcoxyWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/IKNmIcoxyWCF");
            KnownTypesBehavior.Apply(endpoint);
            // Mono sends a FaultException's own message to the client only with this set.
            host.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            host.Open();
            return host;
        }

        /// <summary>
        /// Runs sql with values bound as @p1, @p2, ... (those that sql names) and returns at most
        /// max rows that it reads (all when max is -1), each as object[].
        /// </summary>
        static object[] Query(string sql, object[] values, int max = -1)
        {
            lock (db)
            {
                using (SqliteCommand command = new SqliteCommand(sql, db))
                {
                    for (int i = 0; values != null && i < values.Length; i++)
                    {
                        if (sql.Contains("@p" + (i + 1)))
                            command.Parameters.AddWithValue("@p" + (i + 1), values[i]);
                    }
                    List<object> rows = new List<object>();
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        while ((max == -1 || rows.Count < max) && reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                    return rows.ToArray();
                }
            }
        }

        static object[] FirstColumn(object[] rows)
        {
            return rows.Select(row => ((object[])row)[0]).ToArray();
        }

        static object[] Columns(string table)
        {
            return FirstColumn(Query("SELECT name FROM pragma_table_info(@p1)", new object[] { table }));
        }

        static string Table(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        void CheckLogin()
        {
            if (user == null)
                throw new FaultException("Debe ingresar con su usuario y clave antes de continuar");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = null;
            if (pDataIN == null || pDataIN.Length < 2 || !g_user.Equals(pDataIN[0]) || !g_password.Equals(pDataIN[1]))
            {
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            user = g_user;
            pDataOUT = new object[] { user };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            CheckLogin();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            CheckLogin();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = new object[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            CheckLogin();
            pDataOUT = null;
            pStError = null;
            try
            {
                pDataOUT = Query((string)pDataIN[0], pDataIN.Skip(1).ToArray());
                return 0;
            }
            catch (SqliteException ex)
            {
                pStError = ex.Message;
                return 1;
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            CheckLogin();
            Query(CommandText, Params as object[] ?? new object[] { Params });
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            CheckLogin();
            object[] rows = Query(CommandText == "" ? "SELECT * FROM " + Table(ProviderName) : CommandText, Params, Count);
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            CheckLogin();
            List<object> refused = new List<object>();
            foreach (object[] row in (object[])Delta)
            {
                try
                {
                    Query("INSERT INTO " + Table(ProviderName) + " VALUES (" + string.Join(", ", row.Select((v, i) => "@p" + (i + 1))) + ")", row);
                }
                catch (SqliteException)
                {
                    refused.Add(row);
                    if (MaxErrors != -1 && refused.Count > MaxErrors)
                        break;
                }
            }
            ErrorCount = refused.Count;
            return refused.Count == 0 ? null : refused.ToArray();
        }

        public object AS_GetProviderNames()
        {
            CheckLogin();
            return string.Join(",", FirstColumn(Query("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", null)));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            CheckLogin();
            return Columns(ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            CheckLogin();
            object[] rows = Query("SELECT * FROM " + Table(ProviderName) + " WHERE " + Table((string)Columns(ProviderName)[0]) + " = @p1", new object[] { Row }, 1);
            return rows.Length == 0 ? null : rows[0];
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            CheckLogin();
            if ((string)Data[0] == "")
                return null;
            object[] rows = Query((string)Data[0], Data.Skip(1).ToArray(), 1);
            return rows.Length == 0 ? null : ((object[])rows[0])[0];
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            CheckLogin();
            Query("INSERT INTO salidas VALUES (@p1, @p2, @p3)", new object[] { user, pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            CheckLogin();
            pDataOUT = pArrPrograma.Select(code => (object)(Path.Combine(g_folder, code + ".exe") + " " + pStParams)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            CheckLogin();
            Query("INSERT INTO rmt VALUES (@p1)", new object[] { string.Join(",", pDataIN) });
            return Convert.ToInt32(FirstColumn(Query("SELECT COUNT(*) FROM rmt", null))[0]);
        }
    }
}
