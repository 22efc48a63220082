// Stand-in for the maker's Mimerex.API library (context interfaces): a small working replacement.
using System;
using System.Data;
using Hangfire;

namespace Mimerex.API.Context
{
    public interface IApplicationContextProvider
    {
        string GetApplicationName();
        int GetCurrentPersonId();
        string GetDatabaseName();
        string GetOrganization();
        string GetUserComputerName();
        string GetUserIPAddress();
        string GetConnectionString();
    }

    public interface IDbConnectionProvider
    {
        IDbConnection GetDbConnection();
        IDbTransaction GetDbTransaction();
        void RegisterAfterCommitAction(Action commitAction);
        void ReleaseConnection(IDbConnection connection);
        void TransactionCreated(IDbTransaction transaction);
        void TransactionEnded();
    }

    public interface IBackgroundJobClientProvider
    {
        Func<IBackgroundJobClient> GetProvider();
    }
}
