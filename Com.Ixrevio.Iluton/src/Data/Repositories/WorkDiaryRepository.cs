/*
 * Gives WorkDiaryModel the generic RepositoryBase operations, with the context taken from the
 * supplied factory.
 */
using Com.Ixrevio.Iluton.Data.Models;
using Com.Ixrevio.Iluton.Data.Infrastructure;

namespace Com.Ixrevio.Iluton.Data.Repositories
{
    public class WorkDiaryRepository : RepositoryBase<WorkDiaryModel>, IWorkDiaryRepository
    {
        public WorkDiaryRepository(IDbFactory dbFactory) : base(dbFactory) { }
    }
}
