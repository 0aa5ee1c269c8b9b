/*
 * Holds the result of a status check and cannot be changed after construction. It pairs a
 * PaymentStatus with the partner's message and a trace id, which is null unless supplied.
 */
namespace ComFunctionsLib.Integrations {
    public class TranStatusResponse
    {
        public PaymentStatus status { get; }
        public string message { get; }
        public string traceId { get; }
        public TranStatusResponse(PaymentStatus status, string message, string traceId = null)
        {
            this.status = status;
            this.message = message;
            this.traceId = traceId;
        }
    }
}
