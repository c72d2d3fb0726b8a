/*
 * Coordinates diary entries. Writes go through the repository and are then saved by the unit of
 * work's Commit, and lookups filter by the CardId and Email pair. A write is saved only when the
 * repository and the unit of work share one context.
 */
using Com.Ixrevio.Iluton.Data.Models;
using Com.Ixrevio.Iluton.Data.Infrastructure;
using Com.Ixrevio.Iluton.Data.Repositories;
using System;

namespace Com.Ixrevio.Iluton.Data.Services
{
    public class WorkDiaryService : IWorkDiaryService
    {
        private IWorkDiaryRepository _repository;
        private IUnitOfWork _unitOfWork;
        private static readonly IlutonLogger _logger = IlutonLogger.GetLogger("WorkDiaryService");

        public WorkDiaryService(IWorkDiaryRepository repository, IUnitOfWork unitOfWork)
        {
            _repository = repository;
            _unitOfWork = unitOfWork;
        }

        /// <summary>
        /// Errors from adding or committing are logged and thrown on, so the caller knows the
        /// entry was not saved.
        /// </summary>
        public void Add(WorkDiaryModel model)
        {
            try
            {
                // When the repository is a RepositoryBase, its Add logs and swallows its own
                // errors, so the exceptions caught here come from Commit.
                _repository.Add(model);
                _unitOfWork.Commit();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                throw;
            }
        }

        public bool CheckExist(long id, string email)
        {
            // False both when no entry matches and when the query fails.
            bool isExist = _repository.CheckContains(x => x.CardId == id && x.Email.Equals(email));
            return isExist;
        }
        public WorkDiaryModel GetByIdAndEmail(long id, string email)
        {
            // Returns the first match, or null when none matches or the query fails.
            var order = _repository.GetSingleByCondition(x => x.CardId == id && x.Email.Equals(email));
            return order;
        }

        public void Update(WorkDiaryModel model)
        {
            try
            {
                _repository.Update(model);
                _unitOfWork.Commit();
            }
            catch (Exception e)
            {
                _logger.Error(e.ToString());
                throw;
            }
        }
    }
}
