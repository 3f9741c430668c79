using System;

namespace SharedWorkspace.Exceptions
{
    /// <summary>
    /// This exception is thrown when a mindmap from a php server is invalid.
    /// </summary>
    public class ALTALIXJavaScriptException : Exception
    {        
        public override string StackTrace
        {
            get { return _StackTrace; }
        }

        /// <summary>
        /// Raw exception stacktrace from JavaScript
        /// </summary>
        public string _StackTrace { get; set; }

        /// <summary>
        /// Create a exception from the exception sent from mindmup
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="stacktrace">Stacktrace</param>
        public ALTALIXJavaScriptException(string message, string stacktrace) : base(message)
        {
            _StackTrace = stacktrace;
        }

        public override string ToString()
        {
            return Message + Environment.NewLine + _StackTrace;
        }
    }

    /// <summary>
    /// This exception is thrown when a mindmap from a php server is invalid.
    /// This exception is used for Mindmup 2.0 and above, with a modified stacktrace
    /// </summary>
    public class MVOJavaScriptException : Exception
    {
        public override string StackTrace
        {
            get { return _StackTrace; }
        }

        /// <summary>
        /// Raw exception stacktrace from JavaScript
        /// </summary>
        public string _StackTrace { get; set; }

        /// <summary>
        /// Create a exception from the exception sent from mindmup
        /// </summary>
        /// <param name="message">Exception message</param>
        /// <param name="stacktrace">Stacktrace</param>
        public MVOJavaScriptException(string message, string stacktrace)
            : base(message)
        {
            _StackTrace = stacktrace;
        }

        public override string ToString()
        {
            return Message + Environment.NewLine + _StackTrace;
        }
    }

}
