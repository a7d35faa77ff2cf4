using System;
using System.Data.Entity;
using System.Linq;
using braneTra.Common;

namespace braneTra.Common
{
    /// <summary>Data access over one EF context: queries, adds and saves.</summary>
    public interface IRepository : IDisposable
    {
        IQueryable<T> GetQuery<T>() where T : class;
        void AddNew<T>(T entity) where T : class;
        void Save();
        DbContext ContextManager { get; }
    }
}

namespace braneTra.GCE.BusinessLayer
{
    /// <summary>The repository of the current company's database (braneTra.GCE.Model entities).</summary>
    public interface IGCERepository : IRepository
    {
    }
}
