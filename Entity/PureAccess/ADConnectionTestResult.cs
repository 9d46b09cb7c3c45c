/*
 * Holds the outcome of a directory connection test: a pass flag and explanatory text.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADConnectionTestResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
    }
}
