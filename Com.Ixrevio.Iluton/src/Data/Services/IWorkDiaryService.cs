using Com.Ixrevio.Iluton.Data.Models;

namespace Com.Ixrevio.Iluton.Data.Services
{
    public interface IWorkDiaryService
    {
        void Add(WorkDiaryModel model);

        bool CheckExist(long id, string email);

        WorkDiaryModel GetByIdAndEmail(long id, string email);

        void Update(WorkDiaryModel model);
    }
}
