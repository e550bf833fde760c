namespace LanneTo.Helper
{
    /// <summary>
    /// A server answer made of a result word ("ok" or "error") and a message for the user.
    /// </summary>
    public class BasicResponse
    {
        public string Result { get; set; }
        public string Message { get; set; }
    }
}
