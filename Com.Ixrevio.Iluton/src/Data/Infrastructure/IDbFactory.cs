using System;

namespace Com.Ixrevio.Iluton.Data.Infrastructure
{
    /// <summary>
    /// RepositoryBase calls Init at most once per repository and keeps the context it returns.
    /// </summary>
    public interface IDbFactory : IDisposable
    {
        MyDbContext Init();
    }
}
