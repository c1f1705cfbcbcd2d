/*
 * Run outcome; NotStarted is the default, and Success is an alias of Ok.
 */
namespace TelriLin.Contracts.ExtProcess
{
    public enum ExtProcessResult
    {
        NotStarted,
        Ok,
        Error,
        Aborted,
        Success = Ok,
    }
}
