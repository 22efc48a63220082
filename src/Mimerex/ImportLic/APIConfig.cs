/*
 * Points the Mimerex library at this program's open connection by installing three providers into
 * the static ProviderSetting. The context provider reports the importing person and application
 * name, the connection provider hands out the given connection and optional transaction, and the
 * job provider builds background job clients from the connection string. The context provider
 * reads the database name back through ProviderSetting.ConnectionProvider, so both are installed
 * together. InitLibrary and DisposeLibrary bracket the library's own lifecycle.
 */
using Mimerex.API.Common.Model.Database;
using Mimerex.API.Setting;
using Hangfire;
using System;
using System.Data;

namespace Mimerex.ImportLic
{
    public static class APIConfig
    {
        /// <summary>
        /// Nastavení API parametrů databáze.
        /// Musí se volat po úspěšném připojení do databáze!
        /// </summary>
        public static void ConfigureMimerexAPI(tPerson person, IDbConnection conn, IDbTransaction trans, string connectionString)
        {
            // Only the connection is checked: person and trans may be null, giving person id 0 and
            // no transaction.
            if (conn == null)
                throw new ArgumentNullException(nameof(conn));

            // ProviderSetting is static, so each call replaces the providers for every later
            // library call in the process.
            ProviderSetting.ApplicationContextProvider = new ApplicationContextProvider(person);
            ProviderSetting.ConnectionProvider = new ImportLicConnectionProvider(conn, trans);
            ProviderSetting.BackgroundJobClientProvider = new BackgroundJobClientProvider(connectionString);
        }

        public static void InitLibrary()
        {
            Mimerex.API.Setting.LibraryLifecycle.Init();
        }

        public static void DisposeLibrary()
        {
            Mimerex.API.Setting.LibraryLifecycle.DisposeLibrary();
        }

        class ApplicationContextProvider : Mimerex.API.Context.IApplicationContextProvider
        {
            private tPerson person;

            public ApplicationContextProvider(tPerson person)
            {
                this.person = person;
            }


            public string GetApplicationName()
            {
                return "ImportLic";
            }

            public int GetCurrentPersonId()
            {
                // Falls back to 0 when no person was supplied.
                return person?.iPersonId ?? 0;
            }

            public string GetDatabaseName()
            {
                // Goes through the registered connection provider rather than a field, so it
                // follows whichever provider is current; a null connection gives an empty string.
                var conn = ProviderSetting.ConnectionProvider.GetDbConnection();
                return conn?.Database ?? string.Empty;
            }

            public string GetOrganization()
            {
                // Organization, computer name, IP address and connection string are all reported
                // as empty strings.
                return "";
            }

            public string GetUserComputerName()
            {
                return "";
            }

            public string GetUserIPAddress()
            {
                return "";
            }

            public string GetConnectionString()
            {
                return "";
            }
        }

        class ImportLicConnectionProvider : Mimerex.API.Context.IDbConnectionProvider
        {
            IDbConnection Connection;
            IDbTransaction Transaction;

            public ImportLicConnectionProvider(IDbConnection connection, IDbTransaction transaction)
            {
                Connection = connection;
                Transaction = transaction;
            }

            public IDbConnection GetDbConnection()
            {
                return Connection;
            }

            public IDbTransaction GetDbTransaction()
            {
                // May return null when the provider was built without a transaction.
                if (Transaction != null)
                {
                    return Transaction;
                }

                return null;
            }

            /// <summary>
            /// Lifecycle callbacks are ignored: this provider never closes the connection or ends
            /// the transaction, and after-commit actions are discarded without running.
            /// </summary>
            public void RegisterAfterCommitAction(Action commitAction)
            {
                // nothing to do
            }

            public void ReleaseConnection(IDbConnection connection)
            {
                // nothing to do
            }

            public void TransactionCreated(IDbTransaction transaction)
            {
                // nothing to do
            }

            public void TransactionEnded()
            {
                // nothing to do
            }
        }

        class BackgroundJobClientProvider : Mimerex.API.Context.IBackgroundJobClientProvider
        {
            private readonly string connectionString;

            public BackgroundJobClientProvider(string connectionString)
            {
                this.connectionString = connectionString;
            }
            /// <summary>
            /// Each call of the returned delegate asks the library for a fresh client factory built
            /// from the stored connection string and invokes it at once.
            /// </summary>
            public Func<IBackgroundJobClient> GetProvider()
            {
                return () => Mimerex.API.Setting.Hangfire.MimerexBackgroundJob.MimerexBackgroundJobClientFactory(connectionString)();
            }
        }
    }
}
