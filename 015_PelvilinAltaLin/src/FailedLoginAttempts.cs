using System;
using System.Linq;

namespace Pelvilin.AltaLin
{
    /// <summary>
    /// Offers a protection mechanism against password guessing or other form of attacks on the user logins.
    /// Maintains a count of failed login attempts per user or some other decided upon criteria
    /// </summary>
    public abstract class FailedLoginAttempts
    {
        /// <summary>
        /// Increment the failed login attempt count and set the last failed login date to UTCNow
        /// </summary>
        /// <param name="username">The username of the user who's count login attempt count to increment</param>
        public abstract void RegisterFailedLoginAttempt(string username);

        /// <summary>
        /// Resets the failed login attempt count to 0
        /// </summary>
        /// <param name="username">The username of the user whose failed login attempt count to reset</param>
        public abstract void UnRegisterFailedLoginAttempt(string username);

        /// <summary>
        /// Gets the current seconds until the failed login attempt system accepts another login attempt
        /// </summary>
        /// <returns></returns>
        public abstract int GetNextRetrySeconds(string username);

        /// <summary>
        /// Protected implimentation. Calcualted wait time based on parameteres.
        /// </summary>
        /// <param name="failedLoginCount">Inpute parameter. Failed login count, not persisted</param>
        /// <param name="lastFailedLoginUtcDate">Inpute parameter. Date of last failed login, not persisted on its own</param>
        /// <returns>The amount of seconds to wait</returns>
        protected virtual int GetRetrySeconds(int failedLoginCount, DateTime lastFailedLoginUtcDate)
        {
            // With the defaults of 5 retries, 10 s per fail and a 60 s cap: 4 fails wait 0, 5 wait
            // 10, 7 wait 30, and 12 would wait 80 but are capped at 60. The elapsed time since the
            // last fail is subtracted and truncated to whole seconds.
            int secondsSinceLastFail = (int)(DateTime.UtcNow - lastFailedLoginUtcDate).TotalSeconds;
            if (failedLoginCount < AllowedRetries)
                return 0;
            else
            {
                int lockoutSeconds = ((failedLoginCount - AllowedRetries) +1) * SecondsPerFail;

                int secondsToWait = lockoutSeconds - secondsSinceLastFail;

                // There is no floor at zero. Once the lockout has passed the result is negative;
                // for example, 5 fails with 15 s elapsed gives -5.
                return Math.Min(MaxSeconds, secondsToWait);
            }
        }

        #region protected members

        /// <summary>
        /// The amount of times to fail before imposing a wait time
        /// </summary>
        protected int AllowedRetries = 5;
        /// <summary>
        /// Upper bound on any single wait, in seconds.
        /// </summary>
        protected int MaxSeconds = 60;
        protected int SecondsPerFail = 10;
        
        #endregion

    }
}
