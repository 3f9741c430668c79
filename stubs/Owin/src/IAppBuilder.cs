// Stand-in for the Owin package (Owin.dll), written for this project: the IAppBuilder contract that
// OWIN startup classes build their middleware pipeline on.
using System;
using System.Collections.Generic;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }

        IAppBuilder Use(object middleware, params object[] args);

        object Build(Type returnType);

        IAppBuilder New();
    }
}
