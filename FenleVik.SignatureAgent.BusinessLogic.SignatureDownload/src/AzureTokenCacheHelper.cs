/*
 * Keeps an MSAL token cache in a file next to the entry assembly, encrypted with Windows DPAPI for
 * the current user. EnableSerialization hooks two callbacks into a token cache. Before each cache
 * access, the file is decrypted and merged into the cache. After an access that changed the cache,
 * it is serialized, encrypted and written back. File access and the lazy path setup share one
 * lock, and ClearCachedToken deletes the file while swallowing I/O, access and path-format errors.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;

using Microsoft.Identity.Client;

namespace FenleVik.SignatureAgent.BusinessLogic.SignatureDownload
{
    /// <summary>
    /// Used by the Microsoft Authentication Library (MSAL).
    /// </summary>
    public static class AzureTokenCacheHelper
    {
        /// <summary />
        [NonSerialized]
        private static readonly object syncRoot = new();

        /// <summary />
        private static string authTokenCachePath;

        /// <summary />
        internal static string AuthTokenCachePath
        {
            get
            {
                // The outer check skips the lock once the path is set, and the inner check stops
                // two threads that both saw null from building it twice.
                if (authTokenCachePath is null)
                {
                    lock (syncRoot)
                    {
                        if (authTokenCachePath is null)
                        {
                            var entryAssembly = Assembly.GetEntryAssembly();
                            // The entry assembly can be null when managed code is hosted from
                            // unmanaged code, so the assembly holding this class is used instead.
                            if (entryAssembly is null)
                            {
                                entryAssembly = Assembly.GetExecutingAssembly();
                            }
                            // For example, a location of C:\App\Agent.exe gives
                            // C:\App\Agent.exe.msalcache.bin3.
                            var authTokenCachePathTemp = entryAssembly.Location + ".msalcache.bin3";
                            // The barrier makes the finished string visible before other threads
                            // that skip the lock see the field as non-null.
                            Thread.MemoryBarrier();
                            authTokenCachePath = authTokenCachePathTemp;
                        }
                    }
                }
                return authTokenCachePath;
            }
        }

        /// <summary />
        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (syncRoot)
            {
                byte[] msalV3State;
                if (File.Exists(AuthTokenCachePath))
                {
                    // Only the Windows user who wrote the file can decrypt it.
                    msalV3State = ProtectedData.Unprotect(File.ReadAllBytes(AuthTokenCachePath), null, DataProtectionScope.CurrentUser);
                }
                else
                {
                    msalV3State = null;
                }
                // When no file exists, null is passed. Passing false merges the file into the
                // in-memory entries instead of replacing them.
                args.TokenCache.DeserializeMsalV3(msalV3State, shouldClearExistingCache: false);
            }
        }

        /// <summary />
        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // The file is rewritten only when MSAL reports a change.
            if (args.HasStateChanged)
            {
                lock (syncRoot)
                {
                    var msalV3State = ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(AuthTokenCachePath, msalV3State);
                }
            }
        }

        /// <summary />
        public static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        /// <summary />
        public static void ClearCachedToken()
        {
            try
            {
                File.Delete(AuthTokenCachePath);
            }
            catch (IOException)
            {
                // Do nothing, file path in use.
            }
            catch (UnauthorizedAccessException)
            {
                // Do nothing, caller does not have write access to the folder.
            }
            catch (NotSupportedException)
            {
                // Do nothing, a filename, colon, or backslash is at the end of this path.
            }
        }
    }
}
