/*
 * Holds the result of a partner's QR request and cannot be changed after construction. status
 * tells success, message carries error text, and qrString, traceId and config carry the returned
 * data.
 */
namespace ComFunctionsLib.Integrations {
    public class QrPayloadResponse<T> where T : class
    {
        public bool status { get; }
        public string message { get; }
        public string qrString { get; }
        public string traceId { get; }
        public T config { get; }
        public QrPayloadResponse(bool status, string message, string qrString = null, string traceId = null, T config = null)
        {
            this.status = status;
            this.message = message;
            this.qrString = qrString;
            this.traceId = traceId;
            this.config = config;
        }
    }
}
