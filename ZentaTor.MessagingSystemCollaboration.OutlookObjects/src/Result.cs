namespace ZentaTor.MessagingSystemCollaboration.OutlookObjects
{
    /// <summary>
    /// Outcome of a folder refresh: ErrorCode -1 is success, 0 means the folder no longer exists.
    /// </summary>
    internal class Result
    {
        public readonly int ErrorCode;
        public readonly string Message;

        public Result()
            : this(-1, null)
        {
        }

        public Result(int error_code, string message)
        {
            ErrorCode = error_code;
            Message = message;
        }
    }
}
