/*
 * Runs caller code against data-access objects resolved from Ninject, either directly or inside a
 * transaction on the shared connection. Each public entry point wraps the delegate in a closure
 * that resolves one DAO per type parameter and then calls the delegate. Execute runs that closure
 * at once. ExecuteTransactional hands it to Transactional, which begins a transaction on the
 * provider's connection, commits on success, and on failure rolls back, logs and rethrows. Because
 * DAO resolution happens inside the closure, any work done while resolving also falls inside the
 * transaction.
 */
namespace TorneTor.Persistence.Db
{
    using System;

    using log4net;

    using Ninject;
    using Ninject.Syntax;

    public class DbExecutor
    {
        private readonly DbConnectionProvider connectionProvider;

        /// <summary>
        /// Container that builds the DAOs named by the generic type arguments of each call.
        /// </summary>
        private readonly IResolutionRoot resolutionRoot;

        private ILog logger = LogManager.GetLogger(typeof(DbExecutor));

        [Inject]
        public DbExecutor(DbConnectionProvider connectionProvider, IResolutionRoot resolutionRoot)
        {
            this.connectionProvider = connectionProvider;
            this.resolutionRoot = resolutionRoot;
        }

        public void Execute<T1>(Action<T1> dbAction)
        {
            // No transaction is begun here; the closure runs straight away through the private
            // Execute.
            this.Execute(() => this.InvokeAction(dbAction));
        }

        public void Execute<T1, T2>(Action<T1, T2> dbAction)
        {
            this.Execute(() => this.InvokeAction(dbAction));
        }

        public TResult ExecuteWithResult<T1, TResult>(Func<T1, TResult> dbAction)
        {
            return this.Execute(() => this.InvokeAction(dbAction));
        }

        public void ExecuteTransactional<T1>(Action<T1> dbAction)
        {
            this.Transactional(() => this.InvokeAction(dbAction));
        }

        public void ExecuteTransactional<T1, T2>(Action<T1, T2> dbAction)
        {
            this.Transactional(() => this.InvokeAction(dbAction));
        }

        public void ExecuteTransactional<T1, T2, T3>(Action<T1, T2, T3> dbAction)
        {
            this.Transactional(() => this.InvokeAction(dbAction));
        }

        public void ExecuteTransactional<T1, T2, T3, T4>(Action<T1, T2, T3, T4> dbAction)
        {
            this.Transactional(() => this.InvokeAction(dbAction));
        }

        private void InvokeAction<T1>(Action<T1> dbAction)
        {
            // The DAO is obtained from the resolution root at call time, once per invocation.
            var dao = this.resolutionRoot.Get<T1>();
            dbAction.Invoke(dao);
        }

        private TResult InvokeAction<T1, TResult>(Func<T1, TResult> dbAction)
        {
            var dao = this.resolutionRoot.Get<T1>();
            return dbAction.Invoke(dao);
        }

        private void InvokeAction<T1, T2>(Action<T1, T2> dbAction)
        {
            // DAOs are resolved in type-parameter order before the delegate runs, so a resolution
            // failure means the delegate is never called.
            var dao1 = this.resolutionRoot.Get<T1>();
            var dao2 = this.resolutionRoot.Get<T2>();
            dbAction.Invoke(dao1, dao2);
        }

        private void InvokeAction<T1, T2, T3>(Action<T1, T2, T3> dbAction)
        {
            var dao1 = this.resolutionRoot.Get<T1>();
            var dao2 = this.resolutionRoot.Get<T2>();
            var dao3 = this.resolutionRoot.Get<T3>();
            dbAction.Invoke(dao1, dao2, dao3);
        }

        private void InvokeAction<T1, T2, T3, T4>(Action<T1, T2, T3, T4> dbAction)
        {
            var dao1 = this.resolutionRoot.Get<T1>();
            var dao2 = this.resolutionRoot.Get<T2>();
            var dao3 = this.resolutionRoot.Get<T3>();
            var dao4 = this.resolutionRoot.Get<T4>();
            dbAction.Invoke(dao1, dao2, dao3, dao4);
        }

        private void Execute(Action dbAction)
        {
            dbAction.Invoke();
        }

        private TResult Execute<TResult>(Func<TResult> dbAction)
        {
            return dbAction.Invoke();
        }

        public TResult Transactional<TResult>(Func<TResult> callback)
        {
            // Carries the callback's value out of the Action-based overload. It is only returned
            // after a commit, because a failure rethrows before the return is reached.
            var result = default(TResult);

            this.Transactional(() => result = callback.Invoke());

            return result;
        }

        public void Transactional(Action callback)
        {
            // The transaction is begun on whatever connection the provider returns, and the using
            // block disposes it after commit or rollback.
            using (var transaction = this.connectionProvider.GetConnection().BeginTransaction())
            {
                try
                {
                    callback.Invoke();
                    // Commit happens only after the callback returns without throwing.
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    // Any exception lands here, including one thrown by Commit. Rollback runs
                    // before logging, and the bare throw keeps the original exception and its
                    // stack trace for the caller.
                    transaction.Rollback();
                    this.logger.Error("Unable to finish transaction. Performing rollback.", e);

                    throw;
                }
            }
        }
    }
}
