/*
 * Holds the local configuration entity and offers calls to initialize it and save it.
 */
using Melravia.PureAccess.ADPod.Entity;

namespace Melravia.PureAccess.ADPod.Data
{
    public interface ILocalConfigDao
    {
        LocalConfigEntity LocalConfig
        {
            get;
            set;
        }
        void InitializeConfig();
        void SaveLocalConfig();
    }
}
