// Stand-in for the maker's Mimerex.API library (settings and lifecycle): a small working replacement.
using System;
using Mimerex.API.Context;

namespace Mimerex.API.Setting
{
    /// <summary>
    /// The providers through which the library reaches the program's context, connection and job client.
    /// </summary>
    public static class ProviderSetting
    {
        public static IApplicationContextProvider ApplicationContextProvider { get; set; }
        public static IDbConnectionProvider ConnectionProvider { get; set; }
        public static IBackgroundJobClientProvider BackgroundJobClientProvider { get; set; }
    }

    public static class LibraryLifecycle
    {
        /// <summary>
        /// The replacement keeps no state beside the providers, so there is nothing to prepare.
        /// </summary>
        public static void Init()
        {
        }

        /// <summary>
        /// Forgets the providers that the program configured.
        /// </summary>
        public static void DisposeLibrary()
        {
            ProviderSetting.ApplicationContextProvider = null;
            ProviderSetting.ConnectionProvider = null;
            ProviderSetting.BackgroundJobClientProvider = null;
        }
    }
}

namespace Mimerex.API.Setting.Hangfire
{
    public static class MimerexBackgroundJob
    {
        /// <summary>
        /// Hangfire's own client on Hangfire's SQL Server storage for that connection string, both
        /// created only when the returned function is called.
        /// </summary>
        public static Func<global::Hangfire.IBackgroundJobClient> MimerexBackgroundJobClientFactory(string connectionString)
        {
            return () => new global::Hangfire.BackgroundJobClient(new global::Hangfire.SqlServer.SqlServerStorage(connectionString));
        }
    }
}
