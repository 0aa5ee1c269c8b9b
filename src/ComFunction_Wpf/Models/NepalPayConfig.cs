/*
 * Holds the NepalPay settings that a WPF view binds to, and moves them to and from a single-table
 * SQL Server store. Most setters raise PropertyChanged so bound controls refresh.
 * getNepalPayConfig reads the first row. When the table or the row is absent, it calls
 * setupNepalPayConfig to create and seed them, then retries once. saveNepalPayConfig writes edited
 * settings back through the connection string kept on the loaded object, while
 * setNepalPayAccessToken updates only the token column.
 */
using System.Data.SqlClient;
using System;
using ComFunctionsLib.Models;
using ComFunctionsLib.Helpers;

namespace ComFunction_Wpf.Models
{
    public class NepalPayConfig : BaseViewModel
    {
        /// <summary>
        /// Set only by getNepalPayConfig after a successful read; saveNepalPayConfig returns
        /// without writing when it is null or empty.
        /// </summary>
        internal string conString { get; set; } //make it internal as it isn't a part of the layout..
        private string _certificatePwd;
        private string _socketEndpoint;
        private string _socketSubEndpoint;
        private string _socketStatusEndpoint;
        private string _socketApiToken;
        private string _terminalCode;
        private string _socketPublicKey;

        public string certificatePwd
        {
            set { _certificatePwd = value; OnPropertyChanged("certificatePwd"); }
            get { return _certificatePwd; }
        }

        /// <summary>
        /// Raises no change notification and is not written by saveNepalPayConfig;
        /// setNepalPayAccessToken is the only method here that stores it.
        /// </summary>
        public string accessToken { get; set; }

        public string socketEndpoint
        {
            set { _socketEndpoint = value; OnPropertyChanged("socketEndpoint"); }
            get { return _socketEndpoint; }
        }

        public string socketSubEndpoint
        {
            set { _socketSubEndpoint = value; OnPropertyChanged("socketSubEndpoint"); }
            get { return _socketSubEndpoint; }
        }

        public string socketStatusEndpoint
        {
            set { _socketStatusEndpoint = value; OnPropertyChanged("socketStatusEndpoint"); }
            get { return _socketStatusEndpoint; }
        }

        public string socketPublicKey
        {
            set { _socketPublicKey = value; OnPropertyChanged("socketPublicKey"); }
            get { return _socketPublicKey; }
        }

        public string socketApiToken
        {
            set { _socketApiToken = value; OnPropertyChanged("socketApiToken"); }
            get { return _socketApiToken; }
        }

        /// <summary>
        /// The table built by setupNepalPayConfig has no column for this value, so none of the
        /// database methods here load or save it.
        /// </summary>
        public string terminalCode
        {
            set { _terminalCode = value; OnPropertyChanged("terminalCode"); }
            get { return _terminalCode; }
        }       
        
        public bool uiEnabled { get; set; }

        /// <summary>
        /// Can be called repeatedly. The first statement creates the table only if
        /// INFORMATION_SCHEMA lists none by that name. The second inserts a row holding the three
        /// default socket addresses only when the table has no rows, so existing data is left
        /// alone.
        /// </summary>
        public static void setupNepalPayConfig(string connStr)
        {
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
IF NOT EXISTS (SELECT * FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = 'NepalPayConfig')
CREATE TABLE NepalPayConfig
(
	certificatePwd VARCHAR(500) NULL,
	accessToken VARCHAR(500) NULL,
	socketEndpoint VARCHAR(500) NULL,
	socketSubEndpoint VARCHAR(500) NULL,
	socketStatusEndpoint VARCHAR(500) NULL,
    socketPublicKey VARCHAR(1000) NULL,
	socketApiToken VARCHAR(1000) NULL
)";
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = @"
IF NOT EXISTS (SELECT * FROM NepalPayConfig)
INSERT INTO NepalPayConfig (socketEndpoint, socketSubEndpoint, socketStatusEndpoint) VALUES ('wss://ws.nepalpay.com.np/nqrws','/user/nqrws/check-txn-status','/nqrws/check-txn-status')
";
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds the settings from the first row read. isNew allows one create-and-retry pass, and
        /// the recursive call passes false so it cannot loop; with still no row on that second pass
        /// it returns null.
        /// </summary>
        public static NepalPayConfig getNepalPayConfig(string connStr, bool isNew = true)
        {
            try
            {
                // With an empty connection string no database is touched; the returned object has
                // conString unset, so saving it later writes nothing.
                if (string.IsNullOrEmpty(connStr))
                    return new NepalPayConfig { certificatePwd = "CERTIFICATE_PASSWORD" };
                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        // There is no WHERE or ORDER BY, so only whichever row the server returns
                        // first is used.
                        cmd.CommandText = "SELECT certificatePwd, accessToken, socketEndpoint, socketSubEndpoint, socketStatusEndpoint, socketPublicKey, socketApiToken FROM NepalPayConfig";
                        var reader = cmd.ExecuteReader();
                        // NULL columns come back as DBNull, whose ToString gives an empty string,
                        // so these properties are never null. For a freshly seeded row,
                        // certificatePwd, accessToken, socketPublicKey and socketApiToken read as
                        // empty.
                        if (reader.Read())
                            return new NepalPayConfig
                            {
                                conString = connStr,
                                accessToken = reader["accessToken"].ToString(),
                                certificatePwd = reader["certificatePwd"].ToString(),
                                socketEndpoint = reader["socketEndpoint"].ToString(),
                                socketSubEndpoint = reader["socketSubEndpoint"].ToString(),
                                socketStatusEndpoint = reader["socketStatusEndpoint"].ToString(),
                                socketPublicKey = reader["socketPublicKey"].ToString(),
                                socketApiToken = reader["socketApiToken"].ToString()
                            };
                        else if (isNew)
                        {
                            setupNepalPayConfig(connStr);
                            return getNepalPayConfig(connStr, false);
                        }
                        else
                            return null;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a missing table, is logged to NFCLog.txt before the
                // create-and-retry pass.
                ComFunctionLog.WriteLog($"getNepalPayConfig : {ex.GetBaseException().Message}", "NFCLog.txt");
                if (isNew)
                {
                    // An exception from setupNepalPayConfig here is not caught and reaches the
                    // caller; on the second pass the caught exception is rethrown instead.
                    setupNepalPayConfig(connStr);
                    return getNepalPayConfig(connStr, false);
                }
                else
                    throw ex;
            }
        }

        public static void setNepalPayAccessToken(string connStr, string accessToken)
        {
            if (string.IsNullOrEmpty(connStr))
                return;
            using (SqlConnection conn = new SqlConnection(connStr))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    // There is no WHERE clause, so every row receives the token;
                    // setupNepalPayConfig inserts a row only into an empty table.
                    cmd.CommandText = "UPDATE NepalPayConfig SET accessToken = @accessToken";
                    cmd.Parameters.AddWithValue("@accessToken", accessToken);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Writes every setting except accessToken and terminalCode, across all rows. config must
        /// carry a connection string from getNepalPayConfig, or nothing is written.
        /// </summary>
        public static void saveNepalPayConfig(NepalPayConfig config)
        {
            if (string.IsNullOrEmpty(config.conString))
                return;
            using (SqlConnection conn = new SqlConnection(config.conString))
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"UPDATE NepalPayConfig SET certificatePwd = @certificatePwd, 
                                            socketEndpoint = @socketEndpoint, socketSubEndpoint = @socketSubEndpoint, socketStatusEndpoint = @socketStatusEndpoint, 
                                            socketPublicKey = @socketPublicKey, socketApiToken = @socketApiToken";
                    cmd.Parameters.AddWithValue("@certificatePwd", config.certificatePwd);
                    cmd.Parameters.AddWithValue("@socketEndpoint", config.socketEndpoint);
                    cmd.Parameters.AddWithValue("@socketSubEndpoint", config.socketSubEndpoint);
                    cmd.Parameters.AddWithValue("@socketStatusEndpoint", config.socketStatusEndpoint);
                    cmd.Parameters.AddWithValue("@socketPublicKey", config.socketPublicKey);
                    cmd.Parameters.AddWithValue("@socketApiToken", config.socketApiToken);
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
