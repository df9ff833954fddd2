using Microsoft.Identity.Client;
using System.IO;

namespace STPSendLibrary
{
    /// <summary>
    /// One TokenCache serves the whole process, so every STPSend shares the same sign-in state and
    /// the same cache file.
    /// </summary>
    internal static class TokenCacheHelper
    {
        public static string DSFPath = null;
        public static string CacheFilePath = null;
        private static readonly object FileLock = new object();

        private static TokenCache usertokenCache = null;
        public static TokenCache GetUserCache(string dsfPath)
        {
            DSFPath = dsfPath;

            // The path is reset on every call, even when the cache already exists, so the
            // callbacks follow whichever dsfPath was given last.
            CacheFilePath = DSFPath + @"\msalcache.txt";
            if (usertokenCache == null)
            {
                usertokenCache = new TokenCache();
                usertokenCache.SetBeforeAccess(BeforeAccessNotification);
                usertokenCache.SetAfterAccess(AfterAccessNotification);
            }
            return usertokenCache;
        }
        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            // Shares FileLock with the write below, so a read in this process never overlaps a
            // write of the file.
            lock (FileLock)
            {
                args.TokenCache.Deserialize(File.Exists(CacheFilePath)
                ? File.ReadAllBytes(CacheFilePath)
                : null);
            }
        }

        // Triggered right after MSAL accessed the cache.
        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.TokenCache.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changesgs in the persistent store
                    File.WriteAllBytes(CacheFilePath, args.TokenCache.Serialize());
                    // once the write operationtakes places restore the HasStateChanged bit to false
                    args.TokenCache.HasStateChanged = false;
                }
            }
        }
    }
}
