using Com.Ixrevio.Iluton.Data.Infrastructure;
using Com.Ixrevio.Iluton.Data.Models;

namespace Com.Ixrevio.Iluton.Data.Repositories
{
    public interface IWorkDiaryRepository : IRepository<WorkDiaryModel>
    {
    }
}
