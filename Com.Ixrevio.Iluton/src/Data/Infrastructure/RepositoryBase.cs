/*
 * Generic Entity Framework repository over one entity set, which gets its context from an
 * IDbFactory, so repositories and a unit of work built on the same factory track changes in one
 * context. Add, Update and the deletes only change tracked state; nothing reaches the database
 * until SaveChanges runs elsewhere. Reads run at once through ToList, FirstOrDefault or Count and
 * can add Include paths, because lazy loading is off in MyDbContext. Each operation catches and
 * logs its exceptions, then returns null, default(T), zero or false, or just returns when it is
 * void.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using Com.Ixrevio.Iluton;

namespace Com.Ixrevio.Iluton.Data.Infrastructure
{
    public class RepositoryBase<T> : IRepository<T> where T : class
    {
        private static readonly IlutonLogger _logger = IlutonLogger.GetLogger("RepositoryBase");

        #region Properties
        protected IDbFactory DbFactory
        {
            get; private set;
        }

        /// <summary>
        /// Filled by the constructor's first read of DbContext; Update, GetAll,
        /// GetSingleByCondition, GetMulti, GetMultiPaging and CheckContains read this field
        /// directly rather than through the property.
        /// </summary>
        public MyDbContext dataContext;
        public IDbSet<T> dbSet;

        protected MyDbContext DbContext
        {
            get
            {
                // Asks the factory only on first use; with a shared DbFactory this is the same
                // context the unit of work saves.
                return dataContext ?? (dataContext = DbFactory.Init());
            }
        }

        #endregion

        protected RepositoryBase(IDbFactory dbFactory)
        {
            DbFactory = dbFactory;
            // Reading DbContext here sets dataContext before any method needs it, and dbSet stays
            // bound to this context for the repository's life.
            dbSet = DbContext.Set<T>();
        }

        #region Implementation

        public virtual T Add(T entity)
        {
            try
            {
                // Only marks the entity Added in the context; the row is inserted when the unit of
                // work commits. On failure it returns default(T), which is null for a class.
                return dbSet.Add(entity);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return default(T);
            }
        }

        public virtual void Update(T entity)
        {
            try
            {
                // Attach brings the detached entity under tracking, and setting Modified makes
                // SaveChanges write every mapped column, not only the changed ones.
                dbSet.Attach(entity);
                dataContext.Entry(entity).State = EntityState.Modified;
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
            }
        }

        public virtual T Delete(T entity)
        {
            try
            {
                return dbSet.Remove(entity);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return default(T);
            }
        }

        public virtual T Delete(int id)
        {
            try
            {
                // Find looks at tracked entities before querying and returns null when no row has
                // the id; any exception from Remove is then logged and default(T) returned.
                var entity = dbSet.Find(id);
                return dbSet.Remove(entity);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return default(T);
            }
        }

        public virtual void DeleteMulti(Expression<Func<T, bool>> where)
        {
            try
            {
                // The query runs when the foreach enumerates it, loading each match so it can be
                // marked Deleted; rows are removed only at commit.
                IEnumerable<T> objects = dbSet.Where<T>(where).AsEnumerable();
                foreach (T obj in objects)
                    dbSet.Remove(obj);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
            }
        }

        public virtual T GetSingleById(int id)
        {
            try
            {
                return dbSet.Find(id);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return default(T);
            }
        }



        public virtual IEnumerable<T> GetMany(System.Linq.Expressions.Expression<Func<T, bool>> where, string includes)
        {
            try
            {
                // ToList runs the filter at once; no matches gives an empty list, while null
                // signals a failure.
                return dbSet.Where(where).ToList<T>();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return null;
            }
        }

        public virtual int Count(System.Linq.Expressions.Expression<Func<T, bool>> where)
        {
            try
            {
                // Counted in the database; zero is also returned on error, so a failure looks the
                // same as no matches.
                return dbSet.Count(where);
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return 0;
            }
        }

        public IEnumerable<T> GetAll(string[] includes = null)
        {
            try
            {
                if (includes != null && includes.Count() > 0)
                {
                    // Include paths are chained one per string, e.g. { "A", "B" } becomes
                    // Set<T>().Include("A").Include("B"); a null or empty array takes the plain
                    // branch.
                    var query = this.dataContext.Set<T>().Include(includes.First());
                    foreach (var include in includes.Skip(1))
                        query = query.Include(include);
                    return query.AsQueryable().ToList<T>();
                }
                return this.dataContext.Set<T>().AsQueryable().ToList<T>();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Get a single entity match with the condition
        /// </summary>
        /// <param name="expression">bool condition</param>
        /// <param name="includes">relationship tables</param>
        /// <returns></returns>
        public T GetSingleByCondition(Expression<Func<T, bool>> expression, string[] includes = null)
        {
            try
            {
                if (includes != null && includes.Count() > 0)
                {
                    var query = this.dataContext.Set<T>().Include(includes.First());
                    foreach (var include in includes.Skip(1))
                        query = query.Include(include);
                    // FirstOrDefault applies the condition in the same query; default(T) comes
                    // back both when nothing matches and on error.
                    return query.FirstOrDefault(expression);
                }
                return dbSet.Where(expression).FirstOrDefault();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return default(T);
            }
        }

        public virtual IEnumerable<T> GetMulti(System.Linq.Expressions.Expression<Func<T, bool>> predicate, string[] includes = null)
        {
            try
            {
                //Get all element match condition with relationship table
                if (includes != null && includes.Count() > 0)
                {
                    var query = this.dataContext.Set<T>().Include(includes.First());
                    foreach (var include in includes.Skip(1))
                        query = query.Include(include);
                    return query.Where(predicate).AsQueryable<T>().ToList();
                }

                return this.dataContext.Set<T>().Where<T>(predicate).AsQueryable<T>().ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return null;
            }
        }

        public virtual IEnumerable<T> GetMultiPaging(Expression<Func<T, bool>> predicate, out int total, int index = 0, int size = 20, string[] includes = null)
        {
            // Set before the try, so the out value is 0 when the method fails and returns null.
            total = 0;
            try
            {
                //Get sum element ignored
                int skipCount = index * size;
                IQueryable<T> _resetSet;

                //Get all element match condition with relationship table
                if (includes != null && includes.Count() > 0)
                {
                    var query = this.dataContext.Set<T>().Include(includes.First());
                    foreach (var include in includes.Skip(1))
                        query = query.Include(include);
                    // A null predicate keeps every row, which the paging then slices.
                    _resetSet = predicate != null ? query.Where(predicate).AsQueryable() : query.AsQueryable();
                }
                else
                {
                    _resetSet = predicate != null ? this.dataContext.Set<T>().Where(predicate).AsQueryable() : this.dataContext.Set<T>().AsQueryable();
                }

                // total counts every match, not only the rows of the returned page.
                total = _resetSet.Count();
                // LINQ to Entities skips only sorted input, so the rows are sorted by the entity's key.
                var row = Expression.Parameter(typeof(T));
                // Reads the entity's key from the context's model metadata and builds row =>
                // row.Key; only the first key member is used, e.g. WorkDiaryId for WorkDiaryModel.
                var byKey = Expression.Lambda(Expression.Property(row, ((IObjectContextAdapter)dataContext).ObjectContext.CreateObjectSet<T>().EntitySet.ElementType.KeyMembers.First().Name), row);
                // Builds Queryable.OrderBy by expression with the key's own type, because that
                // type is known only at run time.
                _resetSet = _resetSet.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), "OrderBy", new[] { typeof(T), byKey.Body.Type }, _resetSet.Expression, Expression.Quote(byKey)));
                // The page index is zero-based: index 2 with size 20 skips 40 rows and returns
                // rows 41 to 60, while the first page takes rows without a Skip.
                _resetSet = skipCount == 0 ? _resetSet.Take(size) : _resetSet.Skip(skipCount).Take(size);
                return _resetSet.AsQueryable().ToList();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return null;
            }
        }

        public bool CheckContains(Expression<Func<T, bool>> predicate)
        {
            try
            {
                // Any match gives true; a failed query gives false, the same as no match.
                return this.dataContext.Set<T>().Count<T>(predicate) > 0;
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                return false;
            }
        }

        #endregion
    }
}
