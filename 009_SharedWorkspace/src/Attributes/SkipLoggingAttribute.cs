/*
 * A marker attribute with no data; only its presence carries meaning.
 */
using System;

namespace SharedWorkspace.Attributes
{
    public class SkipLoggingAttribute : Attribute
    {
        public SkipLoggingAttribute()
        { }
    }
}
