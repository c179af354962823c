namespace VELTADEX.Maintenance.API.Helpers
{
    /// <summary>
    /// Outcome of a service call: Message tells why it failed, RelatedData carries an extra value.
    /// </summary>
    public class Result
    {
        public Result(bool success, string message = null)
        {
            Success = success;
            Message = message;
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public object RelatedData { get; set; }
    }
}
