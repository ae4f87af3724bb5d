namespace DalleVio
{
    /// <summary>
    /// The log level.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// DEBUG-level messages, used to log debug information topics.
        /// </summary>
        Debug = 0,

        /// <summary>
        /// INFO-level messages, used to log internal system flow.
        /// </summary>
        Info = 1,

        /// <summary>
        /// Warning messages, used to log events that are not API specific and can be ignored, but may be worth paying attention to.
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Error messages, used to log API events or problems.
        /// </summary>
        Error = 3,
    }
}
