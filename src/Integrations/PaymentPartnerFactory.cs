/*
 * Extension helpers used with payment partners. One reports whether a CancellationTokenSource has
 * been disposed; the other records an e-payment attempt as a row in the EpaymentStatus table.
 */
using IMSExtentionLibrary;
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Threading;

namespace ComFunctionsLib.Integrations {
    public static class PaymentPartnerFactory {
        /// <summary>
        /// Reads a private runtime field by reflection: m_disposed on .NET Framework, _disposed on
        /// Mono.
        /// </summary>
        public static bool IsDisposed(this CancellationTokenSource cts)
        {
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            return (bool)(cts.GetType().GetField("m_disposed", flags) ?? cts.GetType().GetField("_disposed", flags)).GetValue(cts);
        }
        /// <summary>
        /// Writes one row per call, with the server's GETDATE() as TRNDATE and an empty TRNUSER;
        /// nothing is written when ConString is null or empty.
        /// </summary>
        public static void LogEpaymentStatus(this IPaymentPartner model, string Guid, string BillAmount, string TenderMode, string ConString, string refTranId = "")
        {
            try
            {
                if (!string.IsNullOrEmpty(ConString))
                {
                    using (var sqlcon = new SqlConnection(ConString))
                    {
                        sqlcon.Open();
                        using (var cmdLog = sqlcon.CreateCommand())
                        {
                            // Values are bound as parameters, so Guid, BillAmount, TenderMode and
                            // refTranId are never spliced into the SQL text; refTranId defaults to
                            // an empty string, not NULL.
                            cmdLog.CommandText = "INSERT INTO EpaymentStatus ([GUID], TRNDATE, BillAmount, TRNUSER, TenderMode, RefTranId)" +
                                                    " VALUES(@GUID, GETDATE(), @BillAmount, @UNAME, @TenderMode, @RefTranId)";
                            cmdLog.Parameters.AddWithValue("@Guid", Guid);
                            cmdLog.Parameters.AddWithValue("@BillAmount", BillAmount);
                            cmdLog.Parameters.AddWithValue("@UNAME", "");
                            cmdLog.Parameters.AddWithValue("@TenderMode", TenderMode);
                            cmdLog.Parameters.AddWithValue("@RefTranId", refTranId);
                            cmdLog.ExecuteNonQuery();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, from opening the connection through the insert, is logged and
                // swallowed, so callers get no signal that the row was not written.
                Helpers.ComFunctionLog.WriteException(ex);
            }
        }
    }
}
