/*
 * Groups compile-time constants with one static nullable flag that any caller can read or set.
 */
using System;

namespace Plugin.Extension
{
    public static class Consts
    {
        public const int PluginLicenseModuleId = 21062218;

        public const string DefaultUserPin = "12344321";

        public const string SentryDsn = "https://SENTRY_PUBLIC_KEY@sentry.example/36";

        public const string ReleaseVersion = "2.1.0";

        public const string ReleaseType = "prod";

        /// <summary>
        /// Starts as null, which is distinct from false.
        /// </summary>
        public static Boolean? CafeSessionOpen { get; set; }
    }
}
