/*
 * Lists the calls made to the PureAccess side over REST. These include sending users for partial,
 * full and initial full sync, saving groups and field lists, and reading tenant, configuration and
 * mappings. Most send methods return the raw IRestResponse, so callers check status themselves.
 * PureAccessFacade supplies the tenant id, so callers never pass one.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using RestSharp;
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Core.PureAccess
{
    public interface IPureAccessFacade
    {
        bool TestConnection();

        IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping);

        IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping);

        IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping);

        IRestResponse SaveAdGroups(ADGroupsResult groups);

        IRestResponse SaveADFields(IList<string> attributes);

        IRestResponse SaveADGroupFields(IList<string> attributes);

        Tenant GetTenant();

        /// <summary>
        /// Returns the id cached when the facade was built and makes no call to the service.
        /// </summary>
        long GetTenantId();

        ADConfiguration GetADConfiguration();

        ADFieldMapping GetFieldMapping();

        ADGroupMapping GetGroupMapping();

        
        void SendGroups(List<ADGroup> groups);

        IRestResponse SendMessageToPureAccess(string message);
    }
}
