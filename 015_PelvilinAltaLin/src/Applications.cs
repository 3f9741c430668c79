using Pelvilin.AltaLin.Model;
using System;

using Pelvilin.AltaLin;

namespace Pelvilin.AltaLin
{
    /// <summary>
    /// Retreives applications
    /// </summary>
    public abstract class Applications
    {

        /// <summary>
        /// Returns an application based on its Id
        /// </summary>
        /// <param name="appId">Id of the application to retreive</param>
        /// <returns></returns>
        public abstract Application GetApplication(string appId);

        /// <summary>
        /// Returns true when an application exists
        /// </summary>
        /// <param name="application">The application to verify</param>
        /// <param name="secret">An optional secret phrase to provide when using an application secret</param>
        /// <returns>Boolean indicator</returns>
        public bool Valid(Application application, string secret = null)
        {
            // The check locks on this instance, so concurrent Valid calls on the same store run
            // one at a time.
            lock (this)
            {
                // A null or inactive application is always invalid.
                if (application == null || !application.Active)
                    return false;

                // An application without a secret accepts any supplied secret, including none. One
                // with a secret needs an exact, case-sensitive match.
                if (application.Secret != null && application.Secret != secret)
                    return false;

                return true;
            }
        }
    }
}
