/*
 * Holds an authentication registration hook; RegisterAuth does no work.
 */
using System.Web;

namespace EVROLIN.Login
{
    public static class AuthConfig
    {
        public static void RegisterAuth()
        {
        }
    }
}
