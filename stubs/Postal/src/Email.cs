// A stand-in for the Postal package (Postal.Email), written for this project: a mail built from a view name
// with dynamic members (To, From, Subject, view data). Send is not written yet: it throws NotImplementedException.
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace Postal
{
    public class Email : DynamicObject
    {
        public string ViewName { get; private set; }
        public IDictionary<string, object> ViewData { get; } = new Dictionary<string, object>();

        public Email(string viewName)
        {
            ViewName = viewName;
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            ViewData[binder.Name] = value;
            return true;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            ViewData.TryGetValue(binder.Name, out result);
            return true;
        }

        public void Send()
        {
            throw new NotImplementedException("Postal stand-in: sending is not written yet");
        }
    }
}
