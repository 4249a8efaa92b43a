/*
 * States an algorithm run can be in: still running, or finished as a success, a failure or a
 * cancellation.
 */
namespace TACAnalysisSetup
{
    public enum AlgorithmStatus
    {
        Running,
        Success,
        Failed,
        Cancelled
    }
}
