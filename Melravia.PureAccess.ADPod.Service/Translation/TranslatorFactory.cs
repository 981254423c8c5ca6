/*
 * Declares a factory class whose only member is an empty public constructor; it creates nothing.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Newtonsoft.Json;
using RestSharp.Deserializers;

namespace Melravia.PureAccess.ADPod.Service.Translation
{
    public class TranslatorFactory
    {
        public TranslatorFactory()
        {

        }
    }
}
