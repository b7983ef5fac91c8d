/*
 * Hands each thread its own database connection, made by the injected factory the first time that
 * thread asks and reused on later calls from the same thread.
 */
using System;
using System.Data.Common;
using System.Threading;
using Ninject;

namespace TorneTor.Persistence.Db
{
    public class DbConnectionProvider : IDisposable
    {
        private ThreadLocal<DbConnection> ThreadConnection;

        [Inject]
        public DbConnectionProvider(DbConnectionFactory connectionFactory)
        {
            // The factory runs once per thread, on that thread's first read of Value, so no
            // connection is opened until a caller needs one.
            ThreadConnection = new ThreadLocal<DbConnection>(() =>
            {
                return connectionFactory.Create();
            }, false);
        }

        public DbConnection GetConnection()
        {
            return ThreadConnection.Value;
        }

        public T GetConnection<T>() where T : DbConnection
        {
            // The cast throws InvalidCastException when the factory's connection is not a T.
            return (T)ThreadConnection.Value;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                ThreadConnection.Dispose();
            }
        }
    }
}
