using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

// Ignore Spelling: Repository Param

namespace Torritix.SupportAssist.Client.DataStore
{
    /// <summary>Database repository class implementing <see cref="IRepository{TEntity}"/></summary>
    /// <typeparam name="TEntity">Entity model</typeparam>
    public class Repository<TEntity> : IRepository<TEntity> where TEntity : class
    {
        /// <summary>
        /// Represents unit of work
        /// </summary>
        public dynamic UnitOfWork { get; set; }

        /// <summary>
        /// Represents database session; each call that runs SQL on it takes the unit of work's
        /// lock, as the transaction timeout does
        /// </summary>
        /// <exception cref="Exception"></exception>
        protected NHibernate.ISession Session => UnitOfWork.Session;

        /// <summary>
        /// Create a new instance of <see cref="Repository{TEntity}"/> class
        /// </summary>
        public Repository() { }

        /// <summary>
        /// Create new entity in database.
        /// </summary>
        /// <param name="entity">Entity to be added to database.</param>
        /// <returns>Number of records affected (created)</returns>
        public int Create(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity), Strings.Error_ValueNull);
            }

            // Save only schedules the insert; the row is written when the transaction commits, so
            // the 1 returned counts the queued entity, not a written row.
            lock (this.UnitOfWork)
            {
                this.Session.Save(entity);
            }
            return 1;
        }

        /// <summary>
        /// Create entities in database.
        /// </summary>
        /// <param name="entities">Entities to be</param>
        /// <returns>Number of records affected (created)</returns>
        public int Create(IEnumerable<TEntity> entities)
        {
            if (entities == null)
            {
                throw new ArgumentNullException(nameof(entities), Strings.Error_ValueNull);
            }

            // Any() enumerates the sequence once before the loop enumerates it again, so a lazily
            // built sequence is run twice.
            if (!entities.Any())
            {
                throw new ArgumentException(Strings.Error_CollectionEmpty, nameof(entities));
            }

            // The count is of entities handed to the session, not of rows confirmed by the
            // database.
            int recordesProcessed = 0;
            foreach (TEntity entity in entities)
            {
                lock (this.UnitOfWork)
                {
                    this.Session.Save(entity);
                }
                recordesProcessed++;
            }

            return recordesProcessed;
        }

        /// <summary>
        /// Read all entities from the database.
        /// </summary>
        /// <returns>List of entities found</returns>
        public IEnumerable<TEntity> Read()
        {
            // Session is only set between BeginTransaction and its commit or rollback, so every
            // repository call must run inside a transaction or it fails on a null session.
            IQueryable<TEntity> entities = this.Session.Query<TEntity>();
            if (entities == null)
            {
                return null;
            }

            // ToList runs the query at once, so the rows are read while the session is still open
            // and stay usable after it is disposed.
            lock (this.UnitOfWork)
            {
                return entities.ToList();
            }
        }

        /// <summary>
        /// Find an entity, or collection of entities based on the provided parameters.
        /// </summary>
        /// <param name="query">Query parameters to find entities</param>
        /// <returns>List of enitites found</returns>
        public IEnumerable<TEntity> Filter(Expression<Func<TEntity, bool>> query)
        {
            var entities = this.Session.QueryOver<TEntity>().Where(query);
            // List executes the query now; an expression NHibernate cannot translate to a
            // criterion throws here rather than later.
            lock (this.UnitOfWork)
            {
                return entities?.List();
            }
        }

        /// <summary>
        /// Update the properties of an existing entity in database.
        /// </summary>
        /// <param name="entity">Entity to update</param>
        /// <returns>Number of records affected (updated)</returns>
        public int Update(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity), Strings.Error_ValueNull);
            }

            // Update attaches a detached entity to this session; if another instance with the same
            // identifier is already loaded here, NHibernate throws.
            lock (this.UnitOfWork)
            {
                this.Session.Update(entity);
            }
            return 1;
        }

        /// <summary>
        /// Update the properties of a collection of existing entities in database.
        /// </summary>
        /// <param name="entities">List of entitiy to update</param>
        /// <returns>Number of records affected (updated)</returns>
        public int Update(IEnumerable<TEntity> entities)
        {
            if (entities == null)
            {
                throw new ArgumentNullException(nameof(entities), Strings.Error_ValueNull);
            }

            if (!entities.Any())
            {
                throw new ArgumentException(Strings.Error_CollectionEmpty, nameof(entities));
            }

            int recordesProcessed = 0;
            foreach (TEntity entity in entities)
            {
                lock (this.UnitOfWork)
                {
                    this.Session.Update(entity);
                }
                recordesProcessed++;
            }

            return recordesProcessed;
        }

        /// <summary>
        /// Create or update an entity in database.
        /// </summary>
        /// <param name="entity">Entity to create or update.</param>
        /// <returns>Number of records affected (created or updated)</returns>
        public int CreateorUpdate(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity), Strings.Error_ValueNull);
            }

            // SaveOrUpdate picks insert or update from the entity's identifier and mapping, so the
            // return value of 1 does not say which one happened.
            lock (this.UnitOfWork)
            {
                this.Session.SaveOrUpdate(entity);
            }
            return 1;
        }

        /// <summary>
        /// Delete an entity in the database.
        /// </summary>
        /// <param name="entity">Entity to delete.</param>
        /// <returns>Number of records affected (deleted)</returns>
        public int Delete(TEntity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity), Strings.Error_ValueNull);
            }

            // The delete is only scheduled; it reaches the database on commit.
            lock (this.UnitOfWork)
            {
                this.Session.Delete(entity);
            }
            return 1;
        }

        /// <summary>
        /// Delete all entities in the database based on the sepcified criteria.
        /// </summary>
        /// <param name="entity">Entity to delete.</param>
        /// <returns>Number of records affected (deleted)</returns>
        public int Delete(IEnumerable<TEntity> entities = null)
        {
            // A null argument means delete every row of this entity type, as loaded by Read into
            // memory first.
            entities = entities == null ? this.Read() : entities;

            // Read only returns null if Query gives null; an empty table yields an empty list and
            // a count of 0.
            if (entities == null)
            {
                return 0;
            }

            int recordesProcessed = 0;
            foreach (TEntity entity in entities)
            {
                // Deletes are queued in the session; with FlushMode.Commit nothing reaches the
                // file until CommitTransaction.
                lock (this.UnitOfWork)
                {
                    this.Session.Delete(entity);
                }
                recordesProcessed++;
            }

            return recordesProcessed;
        }
    }
}
