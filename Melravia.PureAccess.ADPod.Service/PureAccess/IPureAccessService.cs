/*
 * Declares, with no implementation here, the calls made to the Pure Access server: a bool
 * authentication check, user uploads in partial, full and initial-full forms that each take the
 * field mapping and a tenant id, saves of groups and attribute names, reads of the tenant, its
 * configuration and its mappings, and a free-text message. Every upload, save and message returns
 * the raw RestSharp IRestResponse rather than a parsed result, and SaveADGroupFields alone takes
 * no tenant id.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using RestSharp;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    /// <summary>
    /// Pure Access operations that the Pure Access facade passes through.
    /// </summary>
    public interface IPureAccessService
    {
        bool Authenticate();

        IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);

        IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);

        IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);

        IRestResponse SaveAdGroups(ADGroupsResult groups, long tenantId);

        IRestResponse SaveADFields(IList<string> attributes, long tenantId);

        IRestResponse SaveADGroupFields(IList<string> attributes);

        Tenant GetTenant();

        ADConfiguration GetADConfiguration(long tenantId);

        ADFieldMapping GetFieldMapping(long tenantId);

        ADGroupMapping GetGroupMapping(long tenantId);

        IRestResponse SendMessageToPureAccess(string message);
    }
}
