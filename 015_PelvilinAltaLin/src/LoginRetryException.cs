using System;

namespace Pelvilin.AltaLin
{
    /// <summary>
    /// Thrown when a login attempt has to wait; the message holds the seconds to wait.
    /// </summary>
    public class LoginRetryException : Exception
    {
        /// <summary>
        /// The message is the bare number, such as "30", with no other text.
        /// </summary>
        public LoginRetryException(int secondsToWait)
            : base(secondsToWait.ToString())
        {
        }
    }
}
