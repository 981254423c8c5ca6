using System.Security.Cryptography;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;
using Unity;
using Unity.Lifetime;
using Util.Security;

namespace Melravia.PureAccess.ADPod.Core
{

    /// <summary>
    /// Builds the Unity container that every core service is resolved from, so all callers share
    /// one registration list.
    /// </summary>
    public class Creator
    {
        public UnityContainer Container { get; set; }

        //will create new instance of container with all the intefaces it knows about
        //registered -- this will be used in conjunction with the IOC container to centralize
        //construction of the class. Registrations use a container controlled lifetime, so each
        //registered type is a singleton within the container.
        public Creator()
        {
            Container = new UnityContainer();
            RegisterInterfaces();
        }

        // Generic create: calls the Unity Container resolve method. If the Unity Container is null
        //the first check will create a new instance.
        public T Create<T>()
        {
            // A container set to null through the public setter is replaced by an empty one, which
            // has none of the registrations made in the constructor.
            if (Container == null)
            {
                Container = new UnityContainer();
            }

            return Container.Resolve<T>();
        }

        /// <summary>
        /// Every mapping uses a container controlled lifetime, so each type resolves to one shared
        /// instance per container; a per-resolve lifetime would give each consumer its own facade
        /// and config dao.
        /// </summary>
        private void RegisterInterfaces()
        {
            Container.RegisterType<IPureAccessService, PureAccessService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IPureAccessFacade, PureAccessFacade>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IPureAccessDao, PureAccessDao>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IActiveDirectoryService, ActiveDirectoryService>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IActiveDirectoryDao, ActiveDirectoryDao>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ADGroupTranslator, ADGroupTranslator>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IActiveDirectoryFacade, ActiveDirectoryFacade>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ILocalConfigDao, LocalConfigDao>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IPureAccessPollManager, PureAccessPollManager>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IFullSyncManager, FullSyncManager>(new ContainerControlledLifetimeManager());
            Container.RegisterType<Security, Security>(new ContainerControlledLifetimeManager());
            // RijndaelManaged is registered against itself, so the one instance is handed to every
            // type that asks for it.
            Container.RegisterType<RijndaelManaged, RijndaelManaged>(new ContainerControlledLifetimeManager());
        }
    }
}
