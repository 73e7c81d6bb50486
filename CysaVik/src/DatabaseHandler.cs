/*
 * Buffers signal level entries in memory and writes them to the signal_levels table of an SQL
 * Server database from a background thread, creating the database and table when they are missing.
 * HandleSignal parses incoming messages and appends to the shared buffer. The worker started by
 * Start wakes every two seconds, or when Stop signals it, connects if needed and bulk-inserts the
 * whole buffer, clearing it only after a successful write. The buffer, the connection and the
 * error state share one lock. Failures are not thrown; they are kept as a numeric code read
 * through HasError and Error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace CysaVik
{
    internal static class DatabaseHandler
    {
        /// <summary>
        /// Set by Start and cleared by Stop. The worker loop runs while it is true, and
        /// HandleSignal drops input while it is false.
        /// </summary>
        private static bool FActive;
        private static MeldenixCodec codec;
        /// <summary>
        /// Held by Connect, the worker's write pass, HandleSignal and SetError, so the buffer is
        /// never appended to while it is being inserted or cleared.
        /// </summary>
        private static object Sync;
        //Eilučių buferiai
        private static List<SignalLevelEntry> FBuffer;
        //Klaidos
        private static bool FHasError;
        private static int FError;
        //Thread'ai
        private static Thread FDbWorker;
        //Įvykiai
        private static AutoResetEvent FCondition;

        #region Tarpine info
        private static SqlConnection dbConnection;

        private static string SqlServer { get; set; }
        private static string UserName { get; set; }
        private static string Password { get; set; }
        #endregion



        public static bool HasError
        {
            get { return FHasError; }
            internal set { FHasError = value; }
        }
        /// <summary>
        /// The codes are listed in the Errors class, for example 26 when the server cannot be
        /// reached and 34 when a bulk insert fails; 0 means no error.
        /// </summary>
        public static int Error
        {
            get { return FError; }
            internal set { FError = value; }
        }

        static DatabaseHandler()
        {
            Sync = new object();

            FHasError = false;
            FError = 0;
            FActive = false;

            codec = new MeldenixCodec();

            //Įvykiai
            FCondition = new AutoResetEvent(false);

            //Eilučių buferiai
            FBuffer = new List<SignalLevelEntry>();
        }

        private static void DoLog(string AMessage)
        {
            Logger.DoLog("[DB]", AMessage);
        }

        private static void SetError(bool AValue, int ACode)
        {
            lock (Sync)
            {
                FError = ACode;
                FHasError = AValue;
            }
        }

        #region Valdymas
        /// <summary>
        /// Connection settings are copied once here. A second call while running does nothing.
        /// </summary>
        public static void Start()
        {
            if (FActive)
                return;

            DoLog("Startuojama...");

            SqlServer = Settings.SqlServer;
            UserName = Settings.SqlUser;
            Password = Settings.SqlPass;

            // The flag is set before the thread starts, so the worker's loop condition already
            // holds on its first check.
            FActive = true;
            FDbWorker = new Thread(DbRun);
            FDbWorker.Name = "DB_" + DateTime.Now.ToString();
            FDbWorker.Start();

            DoLog("OK");
        }

        public static void Stop()
        {
            if (!FActive)
                return;

            DoLog("Stabdoma...");

            // The flag is cleared before the event is set. The worker then wakes from its wait,
            // sees the flag and leaves the loop, and Join lets any write pass in progress finish
            // before the connection is closed.
            FActive = false;
            FCondition.Set();

            if ((FDbWorker != null) && (FDbWorker.IsAlive))
                FDbWorker.Join();

            FDbWorker = null;

            try
            {
                if (dbConnection != null)
                    dbConnection.Close();
            }
            catch
            {
                //Nesvarbu
            }

            dbConnection = null;

            DoLog("OK");
        }
        #endregion

        #region DB Paslaugos

        /// <summary>
        /// Returns true when the connection is ready for inserts; otherwise it returns false with
        /// an error code set. A fresh connection first opens on master, creates IPCom_signal_store
        /// and its table if they are absent, and only then switches to that database.
        /// </summary>
        private static Boolean Connect()
        {
            if (!FActive)
                return true;

			lock (Sync)
            {
                // An open or busy connection is reused as is. Only a closed or broken one is
                // rebuilt; a setup step that fails closes it, so the next pass starts over.
                if ((dbConnection != null) && 
                    (((dbConnection.State == ConnectionState.Open) || 
                    (dbConnection.State == ConnectionState.Connecting)) || 
                    (dbConnection.State == ConnectionState.Executing)))
                        return true;

                //1. 'SQL Server' adresą paimkime IP formate, nes SQL vėlgi naudoja IP adresą ir nustato viską, 
                // net jei ir įvesta DNS forma
                String sql_server_ip_address = CRC16.ToString(Settings.SqlServer);

                // Address, user name and password are checked in that order, giving codes 31, 32
                // and 33, before any connection attempt.
                if (String.IsNullOrEmpty(sql_server_ip_address))
                {
                    SetError(true, 31);
                    return false;
                }

                if (String.IsNullOrEmpty(UserName))
                {
                    SetError(true, 32);
                    return false;
                }

                if (dbConnection == null)
                    dbConnection = new SqlConnection();

                // Commas are removed, then the first two characters are dropped when more than one
                // remains. For example, "ab,cd" becomes "abcd" and then "cd". A two-character
                // result becomes empty and gives code 33, while a single character is kept as is.
                String sql_server_password = codec.XorDecode(Password).Replace(",", "");

                if (sql_server_password.Length > 1)
                    sql_server_password = sql_server_password.Substring(2);

                if (String.IsNullOrEmpty(sql_server_password))
                {
                    SetError(true, 33);
                    return false;
                }

                SqlConnectionStringBuilder conn_builder = new SqlConnectionStringBuilder();
                conn_builder.DataSource = sql_server_ip_address;
                // The connection starts on master because the target database may not exist yet.
                conn_builder.InitialCatalog = "master";
                conn_builder.UserID = UserName;
                conn_builder.Password = sql_server_password;
                dbConnection.ConnectionString = conn_builder.ConnectionString;

                try
                {
                    dbConnection.Open();
                }
                catch (Exception exp)
                {
                    DoLog("Klaida bandant prisijungti prie SQL serverio. " + exp.Message);
                    SetError(true, 26);
                    return false;
                }


                //Ar egzistuoja reikiama DB?
                Boolean not_found = false;

                using (SqlCommand db_cmd = new SqlCommand("SELECT [name] FROM sys.databases WHERE [name] = 'IPCom_signal_store'", dbConnection))
                {
                    try
                    {
                        object res = db_cmd.ExecuteScalar();
                        // ExecuteScalar returns null when no row matches, which means the database
                        // is absent.
                        not_found = (res == null);
                    }
                    catch (Exception exp)
                    {
                        DoLog("Klaida bandant nustatyti ar egzistuoja reikiama DB. " + exp.Message);
                        SetError(true, 27);
                        dbConnection.Close();
                        return false;
                    }
                }

                // On failure CreateDatabase has already logged, set code 28 and closed the
                // connection, so the next pass starts over.
                if ((not_found) && (!CreateDatabase()))
                    return false;


                //Ar egzistuoja eilučių lentelė?
                not_found = false;

                using (SqlCommand db_cmd = new SqlCommand("SELECT [name] FROM [IPCom_signal_store].sys.tables WHERE [name] = 'signal_levels'", dbConnection))
                {
                    try
                    {
                        object res = db_cmd.ExecuteScalar();
                        not_found = (res == null);
                    }
                    catch (Exception exp)
                    {
                        DoLog("Klaida bandant nustatyti ar egzistuoja signalų lentelė. " + exp.Message);
                        SetError(true, 30);
                        dbConnection.Close();
                        return false;
                    }
                }

                // A failed table creation has already set code 29 and closed the connection.
                if ((not_found) && (!CreateSignalsTable()))
                    return false;

                // After the switch, the bare table name signal_levels used by the insert resolves
                // in this database.
                dbConnection.ChangeDatabase("IPCom_signal_store");

                // Errors are cleared only after a fresh connect. A reused connection keeps
                // whatever code is set, which is why the worker clears 34 itself.
                SetError(false, 0);
                return true;
            }
        }
        
        private static void DbRun()
        {
            while (FActive)
            {

                // When Connect fails, the buffer is kept and keeps growing until a later pass
                // connects.
                if (Connect())
                {
                    //Jei pavyko prisijungti, tai toliau nors kur nors barškinam
                    //Kažką irašom?
                    lock (Sync)
                    {
                        try
                        {
							if (FBuffer.Count > 0)
                            {
                                // The whole buffer goes in one call. On failure it stays for the
                                // next pass, so entries pile up rather than being lost.
                                if (!BulkInserter.BulkInsert<SignalLevelEntry>(dbConnection, "signal_levels", FBuffer))
                                {
                                    SetError(true, 34);
                                }
                                else
                                {
                                    // Only code 34 is cleared here, so any other code, such as 22,
                                    // stays set.
                                    if (Error == 34)
                                        SetError(false, 0);
                                    FBuffer.Clear();
                                }
                            }
                        }
                        catch (Exception exp)
                        {
                            DoLog("Klaida rašant į db. " + exp.Message);

                            if (exp.InnerException != null)
                            {
                                DoLog(exp.InnerException.Message);
                            }

                            SetError(true, 22);
                        }

                    }
                }

                // Waits up to two seconds; Stop's Set ends the wait early. Reset drops a signal
                // that came after the wait returned, so the next pass waits again.
                FCondition.WaitOne(2000);
                FCondition.Reset();
            }
        }

        /// <summary>
        /// Expects colon-separated fields: field 1 is the object number, field 2 the level and
        /// field 3 the retranslator level; field 0 and any fields after the fourth are ignored. For
        /// example, "S:1234:AB:" gives object "1234", level 'A' (first character only) and
        /// retranslator Char.MinValue. The entry only goes into the buffer and reaches the database
        /// on the worker's next pass.
        /// </summary>
        public static void HandleSignal(String AData)
        {
            if (!FActive)
                return;

            //2. Duomenis padalinkime
            String[] bits = AData.Split(':');
            
            // Shorter messages, an empty object number and an empty level are dropped silently.
            if (bits.Length < 4)
                return;

            if (String.IsNullOrEmpty(bits[1]) || String.IsNullOrEmpty(bits[2]))
                return;

            //Dabar suformuoti eilučių masyvą
            lock (Sync)
            {
                SignalLevelEntry entry = new SignalLevelEntry();

                entry.object_nr = bits[1];
                entry.level = bits[2][0];

                if (!String.IsNullOrEmpty(bits[3]))
                    entry.retranslator_level = bits[3][0];
                else
                    entry.retranslator_level = Char.MinValue;

                FBuffer.Add(entry);
            }
        }


        #endregion

        #region SQL Paslaugos

        private static Boolean CreateDatabase()
        {
            try
            {
                // Runs on the master connection. On failure it logs, sets code 28 and closes the
                // connection.
                using (SqlCommand cmd = new SqlCommand(@"
CREATE DATABASE [IPCom_signal_store]
ALTER DATABASE [IPCom_signal_store] SET ANSI_NULL_DEFAULT OFF 
ALTER DATABASE [IPCom_signal_store] SET ANSI_NULLS OFF 
ALTER DATABASE [IPCom_signal_store] SET ANSI_PADDING OFF 
ALTER DATABASE [IPCom_signal_store] SET ANSI_WARNINGS OFF 
ALTER DATABASE [IPCom_signal_store] SET ARITHABORT OFF 
ALTER DATABASE [IPCom_signal_store] SET AUTO_CLOSE OFF 
ALTER DATABASE [IPCom_signal_store] SET AUTO_SHRINK OFF
ALTER DATABASE [IPCom_signal_store] SET AUTO_UPDATE_STATISTICS ON 
ALTER DATABASE [IPCom_signal_store] SET CURSOR_CLOSE_ON_COMMIT OFF 
ALTER DATABASE [IPCom_signal_store] SET CURSOR_DEFAULT  GLOBAL 
ALTER DATABASE [IPCom_signal_store] SET CONCAT_NULL_YIELDS_NULL OFF 
ALTER DATABASE [IPCom_signal_store] SET NUMERIC_ROUNDABORT OFF 
ALTER DATABASE [IPCom_signal_store] SET QUOTED_IDENTIFIER OFF 
ALTER DATABASE [IPCom_signal_store] SET RECURSIVE_TRIGGERS OFF 
ALTER DATABASE [IPCom_signal_store] SET  DISABLE_BROKER 
ALTER DATABASE [IPCom_signal_store] SET AUTO_UPDATE_STATISTICS_ASYNC OFF 
ALTER DATABASE [IPCom_signal_store] SET DATE_CORRELATION_OPTIMIZATION OFF 
ALTER DATABASE [IPCom_signal_store] SET PARAMETERIZATION SIMPLE 
ALTER DATABASE [IPCom_signal_store] SET READ_COMMITTED_SNAPSHOT OFF 
ALTER DATABASE [IPCom_signal_store] SET  READ_WRITE 
ALTER DATABASE [IPCom_signal_store] SET RECOVERY SIMPLE 
ALTER DATABASE [IPCom_signal_store] SET  MULTI_USER 
ALTER DATABASE [IPCom_signal_store] SET PAGE_VERIFY CHECKSUM  
ALTER DATABASE [IPCom_signal_store] SET TARGET_RECOVERY_TIME = 0 SECONDS", dbConnection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                DoLog("Klaida bandant sukurti reikiamą DB. " + exp.Message);
                SetError(true, 28);
                dbConnection.Close();
                return false;
            }

            return true;
        }

        private static Boolean CreateSignalsTable()
        {
            try
            {
                // The leading USE makes the batch run in the new database whatever the
                // connection's current one is. The table has no key, and time is filled by the
                // GETDATE() default when an insert leaves it out. On failure it logs, sets code 29
                // and closes the connection.
                using (SqlCommand cmd = new SqlCommand(@"
USE [IPCom_signal_store]
BEGIN TRANSACTION
SET QUOTED_IDENTIFIER ON
SET ARITHABORT ON
SET NUMERIC_ROUNDABORT OFF
SET CONCAT_NULL_YIELDS_NULL ON
SET ANSI_NULLS ON
SET ANSI_PADDING ON
SET ANSI_WARNINGS ON
COMMIT
BEGIN TRANSACTION

CREATE TABLE dbo.signal_levels
	(
	[object_nr] varchar(8) NOT NULL,
	[level] char(1) NOT NULL,
    [retranslator_level] char(1) NULL,
	[time] datetime2(7) NOT NULL
	)  ON [PRIMARY]

ALTER TABLE dbo.signal_levels ADD CONSTRAINT
	DF_signal_levels_time DEFAULT GETDATE() FOR time

ALTER TABLE dbo.signal_levels SET (LOCK_ESCALATION = TABLE)

COMMIT", dbConnection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception exp)
            {
                DoLog("Klaida bandant sukurti signalų lentelę. " + exp.Message);
                SetError(true, 29);
                dbConnection.Close();
                return false;
            }

            return true;
        }
#endregion

        /// <summary>
        /// Clears both the flag and the code; the next failure sets them again.
        /// </summary>
        public static void ResetError()
        {
            SetError(false, 0);
        }
    }
}
