namespace IMSExtentionLibrary.Models
{
    /// <summary>
    /// Outcome of a call: status is "ok" on success, result holds the parsed reply and Message the
    /// reply text or the error.
    /// </summary>
    public class FunctionResponse<T>
    {
        public string status { get; set; }
        public T result { get; set; }
        public string Message { get; set; }
        public bool IsSuccess => status == "ok";
    }
}
