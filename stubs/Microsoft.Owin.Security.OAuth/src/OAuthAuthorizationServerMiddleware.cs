// Stand-in for the Microsoft.Owin.Security.OAuth package (Katana), written for this project. The code
// here uses this type only by name: its namespace is part of a MachineKey purpose (015's
// AuthTicketDataFormat). The site's token endpoint is 015's own middleware, not this one.
namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerMiddleware
    {
    }
}
