/*
 * Login outcome: a success flag, a user cookie, a token and an untyped raw response object.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class AuthenticationResult
    {
        public bool Success { get; set; }
        public string UserCookie { get; set; }
        public string Token { get; set; }
        public object Response { get; set; }
    }
}
