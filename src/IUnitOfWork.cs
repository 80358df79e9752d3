using System.Collections.Generic;

namespace Torritix.SupportAssist.Client.DataStore
{
    /// <summary>Database unit of work</summary>
    public interface IUnitOfWork<T> where T : class
    {
        /// <summary>
        /// Returns false instead of throwing when the factory cannot be built.
        /// </summary>
        bool CreateDatabase();

        /// <summary>
        /// Takes the single transaction lock; each true result must be followed by exactly one
        /// commit or rollback.
        /// </summary>
        bool BeginTransaction();

        /// <summary>
        /// Returns false when the transaction has already timed out, and still releases the session
        /// and the lock.
        /// </summary>
        bool CommitTransaction();

        bool RollbackTransaction();

        /// <summary>
        /// Initialize repository class for the specified model
        /// </summary>
        /// <typeparam name="TEntity">Entity model</typeparam>
        /// <returns>Instance of repository class</returns>
        IRepository<TEntity> Repository<TEntity>() where TEntity : class;

        /// <summary>
        /// Closes the factory and clears the SQLite connection pools so the database file is
        /// released.
        /// </summary>
        void DisposeUnitOfWork();

        /// <summary>
        /// Run raw sql query in the database
        /// </summary>
        /// <param name="sqlQuery">sqlQuery to be executed</param>
        /// <returns>True when the query is successful</returns>
        bool RunSqlQuery(string sqlQuery);

        /// <summary>
        /// Runs a read sql query without throwing exception
        /// </summary>
        /// <param name="sqlQuery">raw sql query</param>
        /// <returns>true or false, List of object</returns>
        (bool, List<object>) ReadDbSilently(string sqlQuery);

        /// <summary>
        /// Checks if a column exists in a table and returns true or false accordingly
        /// </summary>
        /// <param name="tableName">Name of the table to be checked</param>
        /// <param name="columnName">Name of the column to be checked</param>
        /// <returns>True or False</returns>
        bool CheckIfColumnExists(string tableName, string columnName);
    }
}
