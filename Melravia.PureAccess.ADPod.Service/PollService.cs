/*
 * Runs the given action once on the calling thread, by iterating over a one-element range.
 */
using System;
using System.Linq;

namespace Melravia.PureAccess.ADPod.Service
{
    public static class PollService
    {
        public static void Poll(int pollInterval, Action lambda)
        {
            foreach (var index in Enumerable.Range(0, 1))
            {
                lambda();
            }
        }
    }
}
