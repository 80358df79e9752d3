using Torritix.SupportAssist.Client.Logger;
using FluentNHibernate.Cfg;
using FluentNHibernate.Cfg.Db;
using FluentNHibernate.Dialects;
using FluentNHibernate.Driver;
using NHibernate;
using NHibernate.Tool.hbm2ddl;
using NHibernate.Transform;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using NHibernateCfg = NHibernate.Cfg;
using Timer = System.Timers.Timer;

// Ignore Spelling: Param DB Sql fk

namespace Torritix.SupportAssist.Client.DataStore
{
    /// <summary>Base unit of work class implementing <see cref="IUnitOfWork{T}"/></summary>
    /// <typeparam name="TClass">Type to represent the mapping file assembly</typeparam>
    public class UnitOfWork<TClass> : IUnitOfWork<TClass> where TClass : class
    {

        /// <summary>
        /// Represents SQLite transaction session
        /// </summary>
        public ISession Session { get; private set; }

        /// <summary>
        /// Relative SUpportAssist DB file path inside the Program Data folder
        /// </summary>
        private const string RelativeBaseDbPath = @"Torritix\SupportAssist\Agent\db";
        /// <summary>
        /// Relative SUpportAssist DB File path for Upgrade
        /// </summary>
        private const string RelativeOldDbPath = "SupportAssistDbBackup";

        /// <summary>
        /// SupportAssist DB file absolute path
        /// </summary>
        private readonly string _dbFilePath;

        /// <summary>
        /// Represents NHibernate session factory
        /// </summary>
        private ISessionFactory _sessionFactory;

        /// <summary>
        /// Represents NHibernate transaction
        /// </summary>
        private ITransaction _transaction;

        /// <summary>
        /// Transaction timeout timer initial value milliseconds
        /// </summary>
        private const int TimeOutInMilliSeconds = 1500;

        /// <summary>
        /// SQL Transaction timeout timer.
        /// When a transaction is not commited within specified time,
        /// it will be rolled back and the connection will be closed after raising the timeout event
        /// </summary>
        private readonly Timer timer = new Timer(TimeOutInMilliSeconds);

        /// <summary>
        /// Represents set of repositories (Table) initialized for this unit of work.
        /// The dictionary will be cleared once unit of work is destroyed.
        /// </summary>
        private readonly Dictionary<string, dynamic> _repositories = new Dictionary<string, dynamic>();

        /// <summary>
        /// SQL Transaction lock object
        /// </summary>
        private readonly object syncRoot = new object();

        /// <summary>
        /// SA logger
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(UnitOfWork<TClass>));

        /// <summary>
        /// Create an instance of Unit of Work class
        /// </summary>
        /// <param name="dbFilePath">Absolute database file path</param>
        /// <exception cref="ArgumentNullException"></exception>
        /// <exception cref="Exception"></exception>
        public UnitOfWork(string dbFilePath, bool isUpgrade = false)
        {
            if (string.IsNullOrWhiteSpace(dbFilePath))
            {
                throw new ArgumentNullException(nameof(dbFilePath), Strings.Error_DBFilePathNull);
            }

            // Only the extension is checked; the value is combined under the shared
            // application-data folder, so a relative name such as "agent.db" ends up in the chosen
            // subfolder.
            if (!dbFilePath.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(Strings.Error_DBFileInvalid, nameof(dbFilePath));
            }

            try
            {
                if (isUpgrade)
                {
                    // Upgrade mode opens the backup folder instead of the live database folder.
                    _dbFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RelativeOldDbPath, dbFilePath);
                }
                else
                {
                    _dbFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), RelativeBaseDbPath, dbFilePath);
                }

                // Create DB folder if doesnt exist
                if (!Directory.Exists(Path.GetDirectoryName(_dbFilePath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_dbFilePath));
                }

                // Building the factory runs BuildSchema, which creates the tables only for a new
                // file.
                _sessionFactory = Fluently.Configure()
                    .Database(MsSqliteConfiguration.Standard
                            .ConnectionString(c => c.Is("data source=" + _dbFilePath + ";"))
                            .Dialect<MsSQLiteDialect>()
                            .Driver<MsSQLiteDriver>()
                    )
                    .Mappings(m => m.FluentMappings.AddFromAssemblyOf<TClass>())
                    .ExposeConfiguration(BuildSchema)
                    .BuildSessionFactory();

                this.InitializeTransactionTimeoutTimer();
            }
            catch (Exception ex)
            {
                // The factory is cleared before rethrowing so a half-built one is never used.
                _sessionFactory = null;
                _logger.Error($"{Strings.Exception_DbIntializeError}{ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.Debug($"Exception occured in UnitOfWork : {ex}");
                }

                throw;
            }
        }

        /// <summary>
        /// Initialize repository class for the specified model
        /// </summary>
        /// <typeparam name="TEntity">Entity model</typeparam>
        /// <returns>Instance of repository class</returns>
        public IRepository<TEntity> Repository<TEntity>() where TEntity : class
        {
            var entityTypeName = typeof(TEntity).Name;

            // The cache is keyed by the short type name, so two entity types with the same name in
            // different namespaces share one entry.
            if (_repositories.TryGetValue(entityTypeName, out dynamic repository))
            {
                return repository;
            }

            _repositories.Add(entityTypeName, Activator.CreateInstance(typeof(Repository<>).MakeGenericType(typeof(TEntity))));
            _repositories[entityTypeName].UnitOfWork = this;

            return _repositories[entityTypeName];
        }

        /// <summary>
        /// Create database and tables related to the mapped model classes
        /// </summary>
        /// <returns>true, when the DB and necessary schema is created successfully</returns>
        public bool CreateDatabase()
        {
            bool isDBCreated = false;

            try
            {
                // Rebuilds the factory, closing the previous one; the schema is only created if the
                // file is still missing.
                _sessionFactory?.Close();
                _sessionFactory = Fluently.Configure()
                     .Database(MsSqliteConfiguration.Standard
                             .ConnectionString(c => c.Is("data source=" + _dbFilePath + ";"))
                             .Dialect<MsSQLiteDialect>()
                             .Driver<MsSQLiteDriver>()
                     )
                     .Mappings(m => m.FluentMappings.AddFromAssemblyOf<TClass>())
                     .ExposeConfiguration(BuildSchema)
                     .BuildSessionFactory();

                isDBCreated = true;
            }
            catch (Exception ex)
            {
                _sessionFactory = null;
                isDBCreated = false;
                _logger.Error($"{Strings.Exception_DBCreateError}{ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.Debug($"Exception occured in UnitOfWork.CreateDatabase {ex}");
                }
            }
            return isDBCreated;
        }

        /// <summary>
        /// Begin a database transaction
        /// </summary>
        /// <returns>true, when transaction is started successfully</returns>
        /// <exception cref="Exception"></exception>
        public bool BeginTransaction()
        {
            try
            {
                // The lock is held from here until this caller's commit, rollback or dispose, also
                // after a timeout, so only one transaction runs at a time and a second caller blocks.
                Monitor.Enter(this.syncRoot);

                // Starts timer to monitor the transaction timeout
                // If transaction is not committed or rolled back, time will be rolled back and connection will be closed.
                if (this.timer == null)
                {
                    this.InitializeTransactionTimeoutTimer();
                }

                this.timer.Start();

                this.Session = _sessionFactory.OpenSession();
                // With Commit flush mode, queued saves, updates and deletes are only written when
                // the transaction commits, so a rollback discards them without touching the file.
                this.Session.FlushMode = FlushMode.Commit;
                this._transaction = this.Session.BeginTransaction();

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"{Strings.Exception_TransactionBeginError}{ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.Debug($"Exception occured in UnitOfWork.BeginTransaction : {ex}");
                }

                // Dispose all references
                this.timer?.Stop();
                this._transaction = null;
                this.Session?.Dispose();
                this.Session = null;
                this.ExitLock();
                throw;
            }
        }

        /// <summary>
        /// Commit the database transaction
        /// </summary>
        public bool CommitTransaction()
        {
            // Boolean variable to check if the commit is success
            bool isCommitted = false;
            try
            {
                // If transaction is active/opened, when commit is called
                if (_transaction != null && _transaction.IsActive)
                {
                    // Stop transaction timeout timer
                    this.timer?.Stop();

                    lock (this)
                    {
                        // If transaction is not rolled back, when commit is called
                        if (!_transaction.WasRolledBack)
                        {
                            this._transaction.Commit();
                            isCommitted = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"{Strings.Exception_TransactionCommitError}{ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.Debug($"Exception occured in UnitOfWork.CommitTransaction {ex}");
                }

                // Rollback for commit failure
                this.Rollback();
            }
            finally
            {
                // Dispose all references
                this._transaction = null;
                // The session is disposed and the lock released even when commit fails, so each
                // Begin is paired with exactly one release.
                this.Session?.Dispose();
                this.Session = null;
                this.ExitLock();
            }
            return isCommitted;
        }

        /// <summary>
        /// Rollback the database transaction
        /// </summary>
        public bool RollbackTransaction()
        {
            // Boolean variable to check if the transaction is rolled back successfully
            bool isRolledback = false;
            try
            {
                // Stop transaction timeout timer
                this.timer?.Stop();

                isRolledback = this.Rollback();
            }
            catch (Exception ex)
            {
                _logger.Error($"{Strings.Exception_TransactionRollbackError}{ex.Message}");
                if (ex.InnerException != null)
                {
                    _logger.Debug($"Exception occured in UnitOfWork.RollbackTransaction {ex}");
                }
                isRolledback = false;
            }
            finally
            {
                // Dispose all references
                this._transaction = null;
                this.Session?.Dispose();
                this.Session = null;
                this.ExitLock();
            }
            return isRolledback;
        }

        /// <summary>
        ///  Dispose Unit of work
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void DisposeUnitOfWork()
        {
            this._logger.Debug("> UnitOfWork.Dispose");

            // ExitLock only releases when the calling thread holds the lock; a lock held by
            // another thread stays held.
            this.ExitLock();
            if (this.timer != null)
            {
                this.timer.Stop();
                this.timer.Dispose();
            }

            if (this.Session != null)
            {
                this.Session.Dispose();
                this.Session = null;
            }

            if (_sessionFactory != null)
            {
                _sessionFactory.Close();
            }

            /* https://github.com/dotnet/runtime/issues/31494
               Right now though, by design, we must pass the responsibility of deleting the
               database file to the Microsoft.Data.Sqlite ADO. When the pool
               is cleared out, the SqliteConnections are disposed which then frees and closes
               the database, allowing the deletion of the files to continue successfully.
            */
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

            this._logger.Info("< UnitOfWork.Dispose");
        }

        #region RunSqlQuery

        /// <summary>
        /// Run raw sql query in the database
        /// </summary>
        /// <param name="sqlQuery">sqlQuery to be executed</param>
        /// <returns>True when the query is successful</returns>
        public bool RunSqlQuery(string sqlQuery)
        {
            bool queryResult = false;
            try
            {
                if (this.Session != null)
                {
                    // The query runs on the current transaction's session; with no open
                    // transaction nothing runs and false is returned.
                    var sQLQuery = this.Session.CreateSQLQuery(sqlQuery);
                    lock (this)
                    {
                        sQLQuery.ExecuteUpdate();
                    }
                    queryResult = true;
                }
            }
            catch (NHibernate.ADOException ex)
            {
                // An ADOException without an inner exception makes this line throw a
                // NullReferenceException out of the method.
                _logger.Error($"{Strings.Exception_NhibernateError}{ex.InnerException.Message}");
            }
            catch (Exception ex)
            {
                _logger.Error($"{Strings.Exception_SqlQueryExecutionError}{ex.Message}");
            }
            return queryResult;
        }

        /// <summary>
        /// Runs a read sql query without throwing exception
        /// </summary>
        /// <param name="sqlQuery">raw sql query</param>
        /// <returns>true or false, List of object</returns>
        public (bool, List<object>) ReadDbSilently(string sqlQuery)
        {
            try
            {
                if (this.Session != null)
                {
                    var sQLQuery = this.Session.CreateSQLQuery(sqlQuery);
                    /*setResultTransformer of type AliasToEntityMapResultTransformer
                     is used to retrieve the value from a sql query without the
                    help of a entity model
                    */
                    sQLQuery.SetResultTransformer(new AliasToEntityMapResultTransformer());
                    lock (this)
                    {
                        return (true, sQLQuery.List<object>().ToList());
                    }
                }
                return (false, null);
            }
            catch (Exception ex)
            {
                _logger.Error($"{Strings.Exception_SqlReadQueryExecutionError}{ex.Message}");
                return (false, null);
            }
        }

        /// <summary>
        /// Checks if a column exists in a table and returns true or false accordingly
        /// </summary>
        /// <param name="tableName">Name of the table to be checked</param>
        /// <param name="columnName">Name of the column to be checked</param>
        /// <returns>True or False</returns>
        public bool CheckIfColumnExists(string tableName, string columnName)
        {
            // Single quotes are doubled so names with a quote stay inside the SQL string literals.
            string safeTableName = tableName?.Replace("'", "''");
            string safeColumnName = columnName?.Replace("'", "''");
            string sqlQuery = $"select count(*) as ColumnRowCount from pragma_table_info('{safeTableName}') where name='{safeColumnName}'";
            // This takes the transaction lock itself, so it must not be called while the same unit
            // of work already holds an open transaction.
            BeginTransaction();
            var readResult = ReadDbSilently(sqlQuery);
            CommitTransaction();
            if (readResult.Item1)
            {
                var sqlQueryItem = readResult.Item2.FirstOrDefault();
                if (sqlQueryItem != null)
                {
                    return Convert.ToInt32((sqlQueryItem as Hashtable)["ColumnRowCount"]) > 0;
                }
            }
            return false;
        }

        #endregion

        #region Privates

        /// <summary>
        /// Initialize transaction timeout timer
        /// </summary>
        private void InitializeTransactionTimeoutTimer()
        {
            // One-shot timer: it fires once per Start, and the handler is removed before being
            // added so a repeated call never subscribes twice.
            this.timer.AutoReset = false;
            this.timer.Elapsed -= this.TransactionTimedOut;
            this.timer.Elapsed += this.TransactionTimedOut;
        }

        /// <summary>
        /// Build the SchemaExport
        /// </summary>
        /// <param name="config">Configuration</param>
        private void BuildSchema(NHibernateCfg.Configuration config)
        {
            // The schema is generated only when the file does not yet exist; an existing file
            // keeps its tables even if the mappings have gained new ones.
            if (!File.Exists(_dbFilePath))
            {
                // Create(false, true) runs the DDL against the database without echoing the
                // script.
                new SchemaExport(config).Create(false, true);
            }
        }

        /// <summary>
        /// When transaction timeout timer is expired, the connection will be closed and transaction will be rolled back
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Timeout event args.</param>
        private void TransactionTimedOut(object sender, ElapsedEventArgs e)
        {
            // The session is not thread-safe: each call that runs SQL on it takes the unit of work's
            // lock, so the timeout waits for the owner's current call to end.
            lock (this)
            {
                // Rollback the transaction and close the session, so that later calls of the owner
                // fail instead of writing outside a transaction
                this.timer?.Stop();
                if (this.Rollback())
                {
                    this.Session?.Close();
                }
            }

            // ExitLock only releases a lock held by the calling thread, so the transaction lock
            // stays with the owner until its commit or rollback.
            this.ExitLock();
        }

        /// <summary>
        /// Rollback the transaction
        /// </summary>
        private bool Rollback()
        {
            // WasCommitted and IsActive keep a commit and a timeout firing together from rolling
            // back twice.
            lock (this)
            {
                if (this._transaction != null && !this._transaction.WasCommitted && this._transaction.IsActive)
                {
                    this._transaction.Rollback();
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Exit the sysn root lock
        /// </summary>
        private void ExitLock()
        {
            if (Monitor.IsEntered(this.syncRoot))
            {
                Monitor.Exit(this.syncRoot);
            }
        }

        #endregion
    }

    public static class Strings
    {
        public static string Error_CollectionEmpty => "Collection does not contain any item in it.";

        public static string Error_ValueNull => "Value cannot be null.";

        public static string Error_DBFileInvalid => "DB File Path doesnt have a proper file name.";

        public static string Error_DBFilePathNull => "DB File Path is null.";

        public static string Exception_DbIntializeError => "Exception occured in UnitOfWork: ";

        public static string Exception_DBCreateError => "Exception occured in UnitOfWork.CreateDatabase: ";

        public static string Exception_TransactionBeginError => "Exception occured in UnitOfWork.BeginTransaction: ";

        public static string Exception_TransactionCommitError => "Exception occured in UnitOfWork.CommitTransaction: ";

        public static string Exception_TransactionRollbackError => "Exception occured in UnitOfWork.RollbackTransaction: ";

        public static string Exception_NhibernateError => "Nhiberbate Exception occured : ";

        public static string Exception_SqlQueryExecutionError => "Exception occured while executing sql query : ";

        public static string Exception_SqlReadQueryExecutionError => "Exception occured while executing sql query for read operation : ";

    }
}
