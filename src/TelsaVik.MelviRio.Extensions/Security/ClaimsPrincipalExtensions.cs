/*
 * Returns true when the user has any claim of that type, whatever its value; FindFirst returns
 * null otherwise.
 */
using System.Security.Claims;

namespace TelsaVik.MelviRio.Extensions.Security
{
    public static class ClaimsPrincipalExtensions
    {
        public static bool IsUserAzureB2C(this ClaimsPrincipal user)
        {
            return user.FindFirst("https://melvirio.com/azureadb2c_oid")?.Value != null;
        }
    }
}
