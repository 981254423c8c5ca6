/*
 * Builds a service of type T from a Unity container: a subclass registers its types in
 * RegisterInterfaces, and the container then resolves T.
 */
using Unity;

namespace Melravia.PureAccess.ADPod.Service.Factories
{
    public abstract class BaseServiceFactory<T>
    {
        public UnityContainer Container { get; set; }

        public T InitializeService()
        {
            return InitializeService(new UnityContainer());
        }

        /// <summary>
        /// A null container is replaced by a new one. Container must be assigned before
        /// RegisterInterfaces runs, because subclasses register into this.Container.
        /// </summary>
        public T InitializeService(UnityContainer container)
        {
            if (container == null)
            {
                container = new UnityContainer();
            }

            this.Container = container;

            this.RegisterInterfaces();

            return this.Container.Resolve<T>();
        }

        public abstract void RegisterInterfaces();
    }
}
