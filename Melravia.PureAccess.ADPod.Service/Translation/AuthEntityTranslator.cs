/*
 * Declares a translator class that has only an empty public constructor.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public class AuthEntityTranslator
    {
        public AuthEntityTranslator()
        {
            
        }
    }
}
