namespace Pelvilin.AltaLin.AppOverrides
{
    /// <summary>
    /// The kind of authentication a sign-in asks for; Auth and UserAuth only pass it on to the application's UserAuth.
    /// </summary>
    public interface IAuthType
    {
    }
}
