/*
 * Selects which service host URLBuilder targets: the test host or the live one.
 */
namespace Soltetor.OnlineSzamla.Communication
{
    public enum InvoiceEnvironment
    {
        UserTest,
        LiveEnvironment
    }
}
