// Stand-in for the Microsoft.Owin package (Katana), written for this project: request path and query
// string values.
using System;

namespace Microsoft.Owin
{
    public struct PathString
    {
        readonly string _value;

        public PathString(string value)
        {
            _value = value;
        }

        public string Value { get { return _value; } }

        public bool HasValue { get { return !string.IsNullOrEmpty(_value); } }

        public bool StartsWithSegments(PathString other)
        {
            PathString remaining;
            return StartsWithSegments(other, out remaining);
        }

        // True when this path is other, or other followed by '/...'; remaining gets the rest.
        public bool StartsWithSegments(PathString other, out PathString remaining)
        {
            string value = _value ?? "", prefix = other._value ?? "";
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (value.Length == prefix.Length || value[prefix.Length] == '/'))
            {
                remaining = new PathString(value.Substring(prefix.Length));
                return true;
            }
            remaining = new PathString(string.Empty);
            return false;
        }

        public static PathString operator +(PathString left, PathString right)
        {
            return new PathString(left._value + right._value);
        }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }
    }

    // The query string without its leading '?'.
    public struct QueryString
    {
        readonly string _value;

        public QueryString(string value)
        {
            _value = value;
        }

        public string Value { get { return _value; } }

        public bool HasValue { get { return !string.IsNullOrEmpty(_value); } }

        public override string ToString()
        {
            return _value ?? string.Empty;
        }
    }
}
