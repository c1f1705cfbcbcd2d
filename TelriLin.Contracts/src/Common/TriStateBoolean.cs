/*
 * A three-state flag; True is an alias sharing @true's value of 1.
 */
namespace TelriLin.Contracts.Common
{
    public enum TriStateBoolean
    {
        @false,
        @true,
        auto,
        True = @true
    }
}
