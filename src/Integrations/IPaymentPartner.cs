/*
 * Declares the payment states and the contract a payment partner implements: fetching a
 * caller-typed QR payload and checking a transaction's status by guid.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ComFunctionsLib.Integrations
{
    public enum PaymentStatus { Pending, Failed, Completed, Cancelled, Exception, NotInitiated, Processing };
    public interface IPaymentPartner
    {
        Task<QrPayloadResponse<T>> getQrPayload<T>(CancellationTokenSource cts = null) where T : class;
        Task<TranStatusResponse> CheckTransactionStatus(string guid = "", CancellationTokenSource cts = null);
    }

}
