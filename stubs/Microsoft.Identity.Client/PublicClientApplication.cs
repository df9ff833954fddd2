// A plain stand-in for MSAL 1.x (Microsoft.Identity.Client) and the Azure AD B2C sign-in service it talks to,
// with only the members STPSendLibrary calls. No page is shown and nothing leaves the machine: an interactive
// sign-in signs in the machine's user and issues a random access token that expires an hour later.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Microsoft.Identity.Client
{
    public interface IUser
    {
        string Identifier { get; }
        string Name { get; }
    }

    public enum UIBehavior
    {
        SelectAccount,
        ForceLogin
    }

    public class AuthenticationResult
    {
        internal AuthenticationResult(CachedToken token)
        {
            User = token;
            AccessToken = token.AccessToken;
            ExpiresOn = token.ExpiresOn;
        }

        public IUser User { get; }
        public string AccessToken { get; }
        public DateTimeOffset ExpiresOn { get; }
    }

    public class MsalException : Exception
    {
        public MsalException(string message) : base(message)
        {
        }
    }

    public class MsalUiRequiredException : MsalException
    {
        public MsalUiRequiredException(string message) : base(message)
        {
        }
    }

    public class TokenCacheNotificationArgs
    {
        public TokenCache TokenCache { get; internal set; }
    }

    // A signed-in user and the access token issued to it, as the cache keeps them.
    internal class CachedToken : IUser
    {
        public string Identifier { get; set; }
        public string Name { get; set; }
        public string AccessToken { get; set; }
        public DateTimeOffset ExpiresOn { get; set; }
    }

    public class TokenCache
    {
        public delegate void TokenCacheNotification(TokenCacheNotificationArgs args);

        private TokenCacheNotification beforeAccess;
        private TokenCacheNotification afterAccess;
        private List<CachedToken> tokens = new List<CachedToken>();

        public bool HasStateChanged { get; set; }

        public void SetBeforeAccess(TokenCacheNotification beforeAccess)
        {
            this.beforeAccess = beforeAccess;
        }

        public void SetAfterAccess(TokenCacheNotification afterAccess)
        {
            this.afterAccess = afterAccess;
        }

        public byte[] Serialize()
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(tokens));
        }

        public void Deserialize(byte[] state)
        {
            tokens = (state == null ? null : JsonConvert.DeserializeObject<List<CachedToken>>(Encoding.UTF8.GetString(state)))
                     ?? new List<CachedToken>();
        }

        // Every read or change goes between the two callbacks, so that a persisted cache is loaded before and saved after.
        internal T Access<T>(bool changes, Func<List<CachedToken>, T> work)
        {
            lock (this)
            {
                var args = new TokenCacheNotificationArgs { TokenCache = this };
                beforeAccess?.Invoke(args);
                T result = work(tokens);
                if (changes)
                    HasStateChanged = true;
                afterAccess?.Invoke(args);
                return result;
            }
        }
    }

    public class PublicClientApplication
    {
        private readonly string authority;
        private readonly TokenCache userTokenCache;

        public PublicClientApplication(string clientId, string authority) : this(clientId, authority, new TokenCache())
        {
        }

        public PublicClientApplication(string clientId, string authority, TokenCache userTokenCache)
        {
            this.authority = authority;
            this.userTokenCache = userTokenCache;
        }

        public IEnumerable<IUser> Users
        {
            get { return userTokenCache.Access(false, tokens => tokens.ToArray()); }
        }

        public void Remove(IUser user)
        {
            userTokenCache.Access(true, tokens => tokens.RemoveAll(t => t.Identifier == user.Identifier));
        }

        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user)
        {
            return AcquireTokenAsync(scopes, user, UIBehavior.SelectAccount, string.Empty, null, authority);
        }

        // Stands in for the B2C sign-in page: the account is the one passed in, or the machine's user when there is none
        // or a new login is forced.
        public Task<AuthenticationResult> AcquireTokenAsync(IEnumerable<string> scopes, IUser user, UIBehavior behavior,
            string extraQueryParameters, IEnumerable<string> extraScopesToConsent, string authority)
        {
            // The scopes and the extra query and consent arguments are ignored in this stub,
            // whereas MSAL passes them to the sign-in service; the account identifier is built
            // here from a random GUID, the policy and the tenant instead of coming from the
            // service.
            if (user == null || behavior == UIBehavior.ForceLogin)
            {
                // The authority reads https://host/tfp/{tenant}/{policy}/...
                string[] segments = authority.Split('/');
                int tfp = Array.IndexOf(segments, "tfp");
                string tenant = segments[tfp + 1];
                string policy = segments[tfp + 2];
                user = new CachedToken
                {
                    Identifier = Base64UrlEncode(Guid.NewGuid() + "-" + policy.ToLower()) + "." + Base64UrlEncode(tenant),
                    Name = Environment.UserName
                };
            }

            // The access token is 32 random bytes in base64, not a signed JWT as B2C issues.
            byte[] secret = new byte[32];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(secret);

            var token = new CachedToken
            {
                Identifier = user.Identifier,
                Name = user.Name,
                AccessToken = Convert.ToBase64String(secret),
                ExpiresOn = DateTimeOffset.UtcNow.AddHours(1)
            };
            userTokenCache.Access(true, tokens =>
            {
                tokens.RemoveAll(t => t.Identifier == token.Identifier);
                tokens.Add(token);
                return tokens;
            });
            return Task.FromResult(new AuthenticationResult(token));
        }

        /// <summary>
        /// forceRefresh is ignored in this stub, and an expired token always throws
        /// MsalUiRequiredException, whereas MSAL can use a cached refresh token to get a new access
        /// token without a prompt.
        /// </summary>
        public Task<AuthenticationResult> AcquireTokenSilentAsync(IEnumerable<string> scopes, IUser user, string authority, bool forceRefresh)
        {
            if (user == null)
                throw new MsalUiRequiredException("No user was passed in: an interactive sign-in is required.");

            CachedToken token = userTokenCache.Access(false,
                tokens => tokens.FirstOrDefault(t => t.Identifier == user.Identifier && t.ExpiresOn > DateTimeOffset.UtcNow));
            if (token == null)
                throw new MsalUiRequiredException("The user has no live token: an interactive sign-in is required.");

            return Task.FromResult(new AuthenticationResult(token));
        }

        private static string Base64UrlEncode(string s)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
