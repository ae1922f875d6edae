/*
 * Lists the two target environments a caller can choose: user test or live.
 */
namespace Soltetor.OnlineSzamla.Communication.Base
{
    public enum InvoiceEnvironment
    {
        UserTest,
        LiveEnvironment
    }
}
