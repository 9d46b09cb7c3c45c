/*
 * Builds a Unity container, registers each service, facade, DAO and manager as a
 * container-controlled singleton, and hands out instances through Create. The constructor
 * registers everything before any resolve. Every later Create for a registered type returns the
 * one instance held by that container. This means MainService and the FullSyncManager it resolves
 * share the same facades and the same ILocalConfigDao.
 */
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;
using Unity;
using Unity.Lifetime;
using System.Security.Cryptography;
using Util.Security;

namespace Melravia.PureAccess.ADPod.Core
{
    public class Creator
    {
        public UnityContainer Container { get; set; }

        public Creator()
        {
            this.Container = new UnityContainer();
            RegisterInterfaces();
        }

        /// <summary>
        /// Resolves T from the container. If Container has been set to null, a new empty container
        /// is created, but RegisterInterfaces is not called again.
        /// </summary>
        public T Create<T>()
        {
            if (this.Container == null)
            {
                this.Container = new UnityContainer();
            }
            return Container.Resolve<T>();
        }

        private void RegisterInterfaces()
        {
            // ContainerControlledLifetimeManager keeps one instance per container. Resolving the
            // same interface again returns the existing object rather than building a new one.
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
            // Concrete types are registered against themselves so that they also become shared
            // singletons. Without this, Unity would build a new instance on each resolve.
            Container.RegisterType<Security, Security>(new ContainerControlledLifetimeManager());
            Container.RegisterType<RijndaelManaged, RijndaelManaged>(new ContainerControlledLifetimeManager());
        }
    }
}
