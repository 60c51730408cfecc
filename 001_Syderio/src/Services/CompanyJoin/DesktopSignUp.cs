using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Syderio.Helpers;

namespace Syderio.Services.CompanyJoin
{
    /// <summary>
    /// Creates an account from the desktop: one call to the sign-up endpoint of the project's
    /// auth service, with the person's name kept on the account. It creates the identity only;
    /// joining a company is the next step. The caller signs in afterwards.
    /// </summary>
    public static class DesktopSignUp
    {
        /// <summary>
        /// Sends the sign-up. <paramref name="handler"/> replaces the network for a test; null
        /// means an ordinary HTTPS client. Never throws: a failure comes back as an outcome.
        /// </summary>
        public static async Task<SignUpOutcome> SignUpAsync(string fullName, string email, string password, HttpMessageHandler? handler)
        {
            try
            {
                using var http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
                http.Timeout = TimeSpan.FromSeconds(60);
                http.DefaultRequestHeaders.Add("apikey", SupabaseClient.SupabaseAnonKey);
                string body = JsonSerializer.Serialize(new { email, password, data = new { full_name = fullName } });
                using var content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await http.PostAsync(SupabaseClient.SupabaseUrl + "/auth/v1/signup", content).ConfigureAwait(false);
                string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (resp.IsSuccessStatusCode)
                    return SignUpOutcome.Created;
                var outcome = Classify((int)resp.StatusCode, raw);
                Logger.Info($"[SignUp] The sign-up was refused ({(int)resp.StatusCode}, {outcome}).");
                return outcome;
            }
            catch (Exception ex)
            {
                Logger.Info("[SignUp] The sign-up did not get an answer (" + ex.GetType().Name + ").");
                return SignUpOutcome.Failed;
            }
        }

        /// <summary>Reads a refused sign-up: the status, then the auth service's own words.</summary>
        internal static SignUpOutcome Classify(int status, string body)
        {
            string said = SupabaseClient.DescribeAuthError(body).ToLowerInvariant();
            if (status == 429 || said.Contains("rate_limit") || said.Contains("rate limit"))
                return SignUpOutcome.TooManyEmails;
            if (said.Contains("already") || said.Contains("email_exists") || said.Contains("user_exists"))
                return SignUpOutcome.AlreadyUsed;
            if (said.Contains("weak_password") || said.Contains("password should"))
                return SignUpOutcome.WeakPassword;
            if (said.Contains("email_address_invalid") || said.Contains("invalid email") || said.Contains("validate email"))
                return SignUpOutcome.BadEmail;
            return SignUpOutcome.Failed;
        }

        public static string Describe(SignUpOutcome outcome) => outcome switch
        {
            SignUpOutcome.Created => "Your account is made. Open the email we sent you to confirm it, then sign in.",
            SignUpOutcome.AlreadyUsed => "An account with this email address already exists. Sign in instead, or reset the password.",
            SignUpOutcome.WeakPassword => "That password is too easy to guess. Choose a longer one.",
            SignUpOutcome.BadEmail => "That email address was not accepted. Check it and try again.",
            SignUpOutcome.TooManyEmails => "Too many sign-ups in a short time. Wait a few minutes and try again.",
            _ => "The account could not be made. Check your connection and try again.",
        };
    }
}
