/*
 * Username and password pair, with Pwd holding the password as a plain string.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class Auth
    {
        public string Username { get; set; }
        public string Pwd { get; set; }
    }
}
