/*
 * Exception that keeps a caller-supplied string in its own settable Text property, which the
 * constructor does not pass on to the base Exception.
 */
using System;

namespace WorkServer.Db.Action
{
    public class RevisionGapException : Exception
    {
        public string Text
        {
            get;
            set;
        }
        public RevisionGapException(string text)
        {
            Text = text;
        }
    }
}
