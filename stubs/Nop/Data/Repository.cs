// Stand-in of nopCommerce's data layer (Nop.Data): one in-memory table per entity type, for the PayPlug plugin's host.
using Nop.Core;

namespace Nop.Data;

/// <summary>In-memory table with auto ids; it stores and returns copies, as a database would.</summary>
public class Repository<T> where T : BaseEntity
{
    private readonly Dictionary<int, T> _rows = [];
    private int _lastId;

    private static T Copy(T entity) => (T)entity.Copy();

    /// <summary>Copies of all rows, by id.</summary>
    public IList<T> Table
    {
        get
        {
            lock (_rows)
                return _rows.Values.OrderBy(e => e.Id).Select(Copy).ToList();
        }
    }

    public Task<T> GetByIdAsync(int id)
    {
        lock (_rows)
            return Task.FromResult(_rows.TryGetValue(id, out var entity) ? Copy(entity) : null);
    }

    /// <summary>Inserts a copy and sets the new id on <paramref name="entity"/>.</summary>
    public Task InsertAsync(T entity)
    {
        lock (_rows)
        {
            entity.Id = ++_lastId;
            _rows[entity.Id] = Copy(entity);
        }
        return Task.CompletedTask;
    }

    public Task UpdateAsync(T entity)
    {
        lock (_rows)
        {
            if (!_rows.ContainsKey(entity.Id))
                throw new NopException($"{typeof(T).Name} #{entity.Id} does not exist.");
            _rows[entity.Id] = Copy(entity);
        }
        return Task.CompletedTask;
    }

    public Task DeleteAsync(T entity)
    {
        lock (_rows)
            _rows.Remove(entity.Id);
        return Task.CompletedTask;
    }
}
