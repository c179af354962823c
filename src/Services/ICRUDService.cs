/*
 * Defines the data-service contract used by the CRUD controllers: a queryable list, a paged find
 * that returns one page alongside an int, and get, create, update and delete by integer id. Every
 * member accepts an optional user id, and implementations are disposable.
 */
using VELTADEX.Maintenance.API.Helpers;
using VELTADEX.Maintenance.Entities;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace VELTADEX.Maintenance.API.Services
{
    public interface ICRUDService<TModel, TFindModel> : IDisposable
        where TModel : class
        where TFindModel : class
    {
        IQueryable<TModel> List(string userId = null);
        (IQueryable<TFindModel>, int) Find(string commonholdId, int page= 1, int pageSize = 10, string[] sort = null, string search = null, string userId = null);
        Task<TModel> GetAsync(int id, string userId = null);
        Task<Result> CreateAsync(TModel data, string userId = null);
        Task<Result> UpdateAsync(TModel data, string userId = null);
        Task<Result> DeleteAsync(int id, string userId = null);
    }
}
