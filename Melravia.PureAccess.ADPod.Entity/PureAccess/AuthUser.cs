/*
 * User identity made of a first name, a last name and a user id.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class AuthUser
    {
        public string LastName { get; set; }
        public string FirstName { get; set; }
        public string UserId { get; set; }
    }
}
