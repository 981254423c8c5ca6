/*
 * Declares a single Run that returns a PureAccessPollResult.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    public interface IPureAccessPollManager
    {
        PureAccessPollResult Run();
    }
}
