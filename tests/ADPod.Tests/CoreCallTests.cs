/*
 * Exercises the Core facades against the directory file and in-process Server that StandIns sets
 * up. Each test builds facades through StandIns.Create, calls them in the order a job would, then
 * checks both the returned values and what the Server recorded.
 */
using System.DirectoryServices;
using System.Linq;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Xunit;

namespace ADPod.Tests
{
    /// <summary>
    /// The calls that the Core library's facades offer a caller.
    /// </summary>
    public class CoreCallTests
    {
        [Fact]
        public void Changes_from_AD_give_every_person_then_only_the_changed_one_which_goes_to_the_partial_sync()
        {
            using (var standIns = new StandIns())
            {
                var activeDirectory = standIns.Create<IActiveDirectoryFacade>();
                var pureAccess = standIns.Create<IPureAccessFacade>();
                var mapping = pureAccess.GetFieldMapping();

                // A null token asks for everything: all six users come back, along with a
                // SearchToken for the next call.
                var all = activeDirectory.GetChangesFromAD(mapping, null);
                // Raising one entry's uSNChanged between the two calls is what the second call,
                // given the first call's token, is expected to report as the single change.
                StandIns.EditDirectory("uSNChanged: 1103", "uSNChanged: 2103");
                var changed = activeDirectory.GetChangesFromAD(mapping, all.SearchToken);
                // Each changed result is wrapped in a SynchUser with no groups. The Server's user
                // list then holds exactly that one user, with its username taken from the entry.
                pureAccess.SendUsersPartialSync(changed.ChangedUsersList.Select(u => new SynchUser { BaseUser = u }).ToList(), mapping);

                Assert.Equal(6, all.ChangedUsersList.Count);
                Assert.NotNull(all.SearchToken);
                Assert.Equal("Carol Chen", changed.ChangedUsersList.Single().Properties["cn"][0]);
                Assert.Equal("cchen", (string)standIns.Server.Users.Single()["username"]);
            }
        }

        [Fact]
        public void Directory_queries_find_users_by_filter_everyone_and_groups_with_nested_members()
        {
            using (var standIns = new StandIns())
            {
                var activeDirectory = standIns.Create<IActiveDirectoryFacade>();

                // Matches surnames containing "a" and uSNChanged of at most 1104. Through the
                // Active Directory bitwise-AND matching rule on userAccountControl, it leaves out
                // accounts with bit 2 set, and two accounts pass.
                var found = activeDirectory.ExecuteLDAPQuery("(&(sn=*a*)(uSNChanged<=1104)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))");
                var everyone = activeDirectory.GetAllUsersForFullSync();
                var direct = activeDirectory.GetUsersFromGroup(StandIns.StaffGuid, false);
                // With nesting on, members of groups inside Staff are added, so the direct list of
                // three gains a fourth user.
                var nested = activeDirectory.GetUsersFromGroup(StandIns.StaffGuid, true);
                // The DAO call is expected to give the same direct members as the facade with
                // nesting off.
                var fromDao = standIns.Create<IActiveDirectoryDao>().GetUsersFromGroup(StandIns.StaffGuid).Cast<SearchResult>();

                Assert.Equal(new[] { "aarcher", "ddiaz" }, found.Select(u => u.Properties["sAMAccountName"][0]));
                Assert.Equal(6, everyone.Count);
                Assert.Equal(new[] { "Alice Archer", "Bob Baker", "Dan Diaz" }, direct.Select(u => u.BaseUser.Properties["cn"][0]));
                Assert.Equal(new[] { "Alice Archer", "Bob Baker", "Carol Chen", "Dan Diaz" }, nested.Select(u => u.BaseUser.Properties["cn"][0]));
                Assert.Equal(new[] { "Alice Archer", "Bob Baker", "Dan Diaz" }, fromDao.Select(u => u.Properties["cn"][0]));
            }
        }

        [Fact]
        public void Group_schema_fields_reach_Pure_Access()
        {
            using (var standIns = new StandIns())
            {
                var fields = standIns.Create<IActiveDirectoryFacade>().GetAllGroupSchemaAttributes();
                standIns.Create<IPureAccessFacade>().SaveADGroupFields(fields);

                // The group attributes include member and sAMAccountName but not the user
                // attribute givenName. The Server keeps them in the order sent.
                Assert.Contains("member", fields);
                Assert.Contains("sAMAccountName", fields);
                Assert.DoesNotContain("givenName", fields);
                Assert.Equal(fields, standIns.Server.GroupFields.Select(f => (string)f));
            }
        }

        [Fact]
        public void Message_tenant_and_mapping_validation()
        {
            using (var standIns = new StandIns())
            {
                var pureAccess = standIns.Create<IPureAccessFacade>();

                pureAccess.SendMessageToPureAccess("timeout");
                var fieldMapping = pureAccess.GetFieldMapping();

                // The Server stores the message with an ADException prefix, so "timeout" arrives
                // as ADExceptiontimeout.
                Assert.Equal("ADExceptiontimeout", standIns.Server.Messages.Single());
                Assert.Equal("Localhost Tenant", pureAccess.GetTenant().Name);
                Assert.Equal(215, pureAccess.GetTenantId());
                Assert.True(Validator.ValidateMappings(pureAccess.GetGroupMapping(), fieldMapping));
                // RemoveAll changes fieldMapping in place, so the next validation sees the mapping
                // without firstName and must fail.
                fieldMapping.adFieldMapping.RemoveAll(m => m.PAField == "firstName");
                Assert.False(Validator.ValidateMappings(pureAccess.GetGroupMapping(), fieldMapping));
            }
        }
    }
}
