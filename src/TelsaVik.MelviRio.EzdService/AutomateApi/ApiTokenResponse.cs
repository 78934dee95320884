/*
 * Plain data holder for a token response: the token string and type, two expiry timestamps, a
 * numeric user id and a two-factor flag.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelsaVik.MelviRio.EzdService.AutomateApi
{
    public class ApiTokenResponse
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
        public DateTime ExpirationDate { get; set; }
        public DateTime AbsoluteExpirationDate { get; set; }
        public int UserId { get; set; }
        public bool IsTwoFactorRequired { get; set; }
    }
}
