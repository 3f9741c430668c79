/*
 * Lists two cases, WaitNextLogin (0) and NotActive (1), in declaration order.
 */
namespace OnlineBase
{
    public enum AuthExceptionType
    {
        WaitNextLogin,
        NotActive
    }
}
