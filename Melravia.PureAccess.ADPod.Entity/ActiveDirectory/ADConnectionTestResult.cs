/*
 * Outcome of an Active Directory connection test, given as a success flag and a message.
 */
namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class ADConnectionTestResult
    {
        public string Message { get; set; }

        public bool Success { get; set; }
    }
}
