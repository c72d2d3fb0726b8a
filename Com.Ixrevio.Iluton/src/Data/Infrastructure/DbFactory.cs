/*
 * Hands out one lazily created MyDbContext per factory and disposes it with the factory, so every
 * caller sharing a factory shares one context.
 */
using Com.Ixrevio.Iluton.Data;
using Com.Ixrevio.Iluton.Data.Infrastructure;

namespace Com.Ixrevio.Iluton.Data.Infrastructure
{
    public class DbFactory : Disposable, IDbFactory
    {
        MyDbContext dbContext;

        public MyDbContext Init()
        {
            return dbContext ?? (dbContext = new MyDbContext());
        }

        protected override void DisposeCore()
        {
            if (dbContext != null)
                dbContext.Dispose();
        }
    }
}
