using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Com.Ixrevio.Iluton.Data.Infrastructure
{
    /// <summary>
    /// The write methods only stage changes in the context. They reach the database when
    /// IUnitOfWork.Commit runs.
    /// </summary>
    public interface IRepository<T> where T : class
    {
        T Add(T entity);

        void Update(T entity);

        T Delete(T entity);

        T Delete(int id);

        void DeleteMulti(Expression<Func<T, bool>> where);

        T GetSingleById(int id);

        T GetSingleByCondition(Expression<Func<T, bool>> expression, string[] includes = null);

        IEnumerable<T> GetAll(string[] includes = null);

        IEnumerable<T> GetMulti(Expression<Func<T, bool>> predicate, string[] includes = null);

        /// <summary>
        /// index is a zero-based page number. Defaults come from the type the call is made through:
        /// size is 50 here and 20 on RepositoryBase.
        /// </summary>
        IEnumerable<T> GetMultiPaging(Expression<Func<T, bool>> filter, out int total, int index = 0, int size = 50, string[] includes = null);

        int Count(Expression<Func<T, bool>> where);

        bool CheckContains(Expression<Func<T, bool>> predicate);
    }
}
