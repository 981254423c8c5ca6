/*
 * Contract for a PureAccess REST client that covers the credential check, reading tenant,
 * configuration and mappings, uploading groups and fields, sending users in partial or chunked
 * full syncs, and posting messages. Every call returns the raw RestSharp response, so callers
 * parse the content themselves.
 */
using System;
using System.Collections.Generic;
using RestSharp;

namespace Melravia.PureAccess.ADPod.Data
{
    public interface IPureAccessDao
    {
        RestRequest GenerateRequest(String restEndPoint, Dictionary<String, String> parameters, Method method);

        IRestResponse UpdateGroups();

        IRestResponse UpdateFields();

        IRestResponse UpdateConfig();

        IRestResponse GetTenant();

        /// <summary>
        /// Returns whether the service accepted the configured credentials.
        /// </summary>
        bool SetRequestTokens();

        IRestResponse GetADConfiguration(long tenantId);

        IRestResponse SaveAdGroups(String groups, long tenantId, bool isFirstGroupChunk);
        
        IRestResponse SaveADFields(String fields, long tenantId);

        IRestResponse SaveADGroupFields(String fields);

        IRestResponse GetFieldMapping(long tenantId);

        IRestResponse GetGroupMapping(long tenantId);

        IRestResponse SendUsersPartialSync(String userListJson, long tenantId);

        IRestResponse SendUsersInitialFullSync(List<Dictionary<String, String>> userListJson, long tenantId, bool fullSyncComplete, String requestUUID);

        IRestResponse SendMessageToPureAccess(String message);
    }
}
