using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace STPSendLibrary.Tests
{
    // Every test that signs in is here: TokenCacheHelper's cache is static.
    public class SignInAndSendTests
    {
        [Fact]
        public async Task SignInIsKeptInTheCacheFileUntilSignOut()
        {
            string dsfPath = Session.NewFolder();
            STPSend stp = Session.Start(dsfPath: dsfPath);
            Assert.False(await stp.MyIsSignedIn());
            Assert.Contains("No User Logged In", stp.SendString());

            Assert.True(await stp.MySignIn2(), stp.SendString());
            Assert.Equal("Successfully signed in", stp.SendString());
            Assert.True(await stp.MyIsSignedIn(), stp.SendString());
            string signedIn = stp.SendString();
            Assert.Contains("Name: " + Environment.UserName, signedIn);
            Assert.Matches("Access Token: [A-Za-z0-9+/=]{40,}", signedIn);
            Assert.Equal(signedIn, stp.SendToken());

            // Another session with the same DSFPath reads the same sign-in from the cache file.
            Assert.True(File.Exists(dsfPath + @"\msalcache.txt"));
            STPSend next = Session.Start(dsfPath: dsfPath);
            Assert.True(await next.MyIsSignedIn());
            Assert.Equal(signedIn, next.SendString());

            string result = null;
            next.SignOut(ref result);
            Assert.Equal("Successfully signed out.", result);
            Assert.False(await stp.MyIsSignedIn());

            Assert.True(await stp.SignIn(), stp.SendString());
            Assert.True(await stp.MyIsSignedIn());
            Assert.NotEqual(signedIn, stp.SendString());
        }
    }
}
