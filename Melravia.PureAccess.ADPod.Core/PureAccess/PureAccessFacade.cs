/*
 * Wraps IPureAccessService and adds the tenant id to each tenant-scoped request. The constructor
 * authenticates and fetches the tenant once. After that, the send, save and get-mapping calls read
 * the cached tenant.Id, so they depend on that fetch having returned a tenant. A tenant that
 * changes server-side after construction is not picked up by those calls.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using RestSharp;
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Core.PureAccess
{
    public class PureAccessFacade : IPureAccessFacade
    {
        private readonly IPureAccessService pureAccessService;
        /// <summary>
        /// Filled by InitializeFacade during construction and not changed after, so all
        /// tenant-scoped calls share one id.
        /// </summary>
        private Tenant tenant;

        public Auth AuthenticatedUser { get; set; }

        public PureAccessFacade(IPureAccessService pureAccessService)
        {
            this.pureAccessService = pureAccessService;

            // Makes network calls from the constructor, so creating the facade already
            // authenticates and loads the tenant. A failure there stops the object from being
            // built.
            InitializeFacade();
        }

        public bool TestConnection()
        {
            // Authenticates again rather than reusing the constructor's login, so the result
            // reflects the connection state at the moment of the call.
            return pureAccessService.Authenticate();
        }

        public IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            return pureAccessService.SendUsersPartialSync(users, mapping, tenant.Id);
        }

        public IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            return pureAccessService.SendUsersFullSync(users, mapping, tenant.Id);
        }

        public IRestResponse SaveAdGroups(ADGroupsResult groups)
        {
            return pureAccessService.SaveAdGroups(groups, tenant.Id);
        }

        public IRestResponse SaveADFields(IList<string> attributes)
        {
            return pureAccessService.SaveADFields(attributes, tenant.Id);
        }

        /// <summary>
        /// Unlike the other save calls, this one passes no tenant id.
        /// </summary>
        public IRestResponse SaveADGroupFields(IList<string> attributes)
        {
            return pureAccessService.SaveADGroupFields(attributes);
        }

        /// <summary>
        /// Fetches a fresh tenant from the service on each call. GetTenantId instead returns the
        /// copy cached at construction.
        /// </summary>
        public Tenant GetTenant()
        {
            return pureAccessService.GetTenant();
        }

        public long GetTenantId()
        {
            return tenant.Id;
        }

        public ADConfiguration GetADConfiguration()
        {
            return pureAccessService.GetADConfiguration(tenant.Id);
        }

        public ADFieldMapping GetFieldMapping()
        {
            return pureAccessService.GetFieldMapping(tenant.Id);
        }

        public ADGroupMapping GetGroupMapping()
        {
            return pureAccessService.GetGroupMapping(tenant.Id);
        }

        public void SendGroups(List<ADGroup> groups)
        {
          
        }

        private void InitializeFacade()
        {
            // Authentication runs before the tenant lookup, and the bool it returns is not checked
            // here.
            this.pureAccessService.Authenticate();
            this.tenant = this.pureAccessService.GetTenant();
        }

        public IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            return pureAccessService.SendUsersInitialFullSync(users, mapping, tenant.Id);
        }
        public IRestResponse SendMessageToPureAccess(string message)
        {
            // Adds the prefix with no separator, so a message "timeout" is sent as
            // "ADExceptiontimeout".
            return pureAccessService.SendMessageToPureAccess("ADException" + message);
        }

        public void AppExceptionThrown(object sender, System.EventArgs e)
        {
          
        }
    }
}
