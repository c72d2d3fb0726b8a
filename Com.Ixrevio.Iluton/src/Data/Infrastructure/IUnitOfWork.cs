namespace Com.Ixrevio.Iluton.Data.Infrastructure
{
    /// <summary>
    /// Saves the changes the repositories have staged.
    /// </summary>
    public interface IUnitOfWork
    {
        void Commit();
    }
}
