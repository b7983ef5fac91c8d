/*
 * Creates DbConnection objects for persistence code through a single factory method.
 */
using System.Data.Common;

namespace TorneTor.Persistence.Db
{
    public interface DbConnectionFactory
    {
        DbConnection Create();
    }
}
