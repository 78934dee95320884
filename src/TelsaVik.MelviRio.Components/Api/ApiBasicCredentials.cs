namespace TelsaVik.MelviRio.Components.Api
{

    /// <summary>
    /// Bound from a nested section of ApiOptions; either value may be null if absent.
    /// </summary>
    public class ApiBasicCredentials
    {

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        public string Password { get; set; }

    }

}
