using System;
using System.Collections.Generic;
using System.Linq.Expressions;

// Ignore Spelling: Param

namespace Torritix.SupportAssist.Client.DataStore
{
    /// <summary>Database Repository interface</summary>
    /// <typeparam name="TEntity">Entity model</typeparam>
    public interface IRepository<TEntity> where TEntity : class
    {
        /// <summary>
        /// Create new entity in database.
        /// </summary>
        /// <param name="entity">Entity to be added to database.</param>
        /// <returns>Number of records affected (created)</returns>
        int Create(TEntity entity);

        /// <summary>
        /// Create entities in database.
        /// </summary>
        /// <param name="entities">Entities to be</param>
        /// <returns>Number of records affected (created)</returns>
        int Create(IEnumerable<TEntity> entities);

        /// <summary>
        /// Read all entities from the database.
        /// </summary>
        /// <returns>List of entities found</returns>
        IEnumerable<TEntity> Read();

        /// <summary>
        /// Find an entity, or collection of entities based on the provided parameters.
        /// </summary>
        /// <param name="query">Query parameters to find entities</param>
        /// <returns>List of entities found</returns>
        IEnumerable<TEntity> Filter(Expression<Func<TEntity, bool>> query);

        /// <summary>
        /// Update the properties of an existing entity in database.
        /// </summary>
        /// <param name="entity">Entity to update</param>
        /// <returns>Number of records affected (updated)</returns>
        int Update(TEntity entity);

        /// <summary>
        /// Update the properties of a collection of existing entities in database.
        /// </summary>
        /// <param name="entities">List of entitiy to update</param>
        /// <returns>Number of records affected (updated)</returns>
        int Update(IEnumerable<TEntity> entities);

        /// <summary>
        /// Create or update an entity in database.
        /// </summary>
        /// <param name="entity">Entity to create or update.</param>
        /// <returns>Number of records affected (created or updated)</returns>
        int CreateorUpdate(TEntity entity);

        /// <summary>
        /// Delete an entity in the database.
        /// </summary>
        /// <param name="entity">Entity to delete.</param>
        /// <returns>Number of records affected (deleted)</returns>
        int Delete(TEntity entity);

        /// <summary>
        /// Delete all entities in the database based on the sepcified criteria.
        /// </summary>
        /// <param name="entity">Entity to delete.</param>
        /// <returns>Number of records affected (deleted)</returns>
        int Delete(IEnumerable<TEntity> entities = null);
    }
}
