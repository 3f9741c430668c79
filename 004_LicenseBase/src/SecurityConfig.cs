/*
 * Exposes RegisterSecurity, whose body registers nothing.
 */
using OnlineBase;

namespace LicenseBase
{
    public static class SecurityConfig
    {
        public static void RegisterSecurity()
        {
        }
    }
}
