/*
 * Username and password for a Basic-authenticated installer download, and the single
 * authentication type.
 */
namespace TelsaVik.MelviRio.Shared.Models
{
    public class CustomInstallerBasicAuthentication
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public enum CustomInstallerAuthenticationType
    {
        Basic,
    }
}
