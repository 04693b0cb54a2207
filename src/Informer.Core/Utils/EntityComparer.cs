using System.Collections.Generic;

namespace Informer.Core.Utils
{
    /// <summary>
    /// Базовый сравниватель сущностей с использованием Id
    /// </summary>
    public class EntityComparer : IEqualityComparer<IEntity>
    {
        /// <inheritdoc />
        public bool Equals(IEntity x, IEntity y)
        {
            // Null never equals anything, not even another null.
            return (x != null) && (y != null) && x.Id.Equals(y.Id);
        }

        /// <inheritdoc />
        public int GetHashCode(IEntity obj)
        {
            // Needs a non-null obj. Equal Ids give equal hashes, which matches Equals.
            return obj.Id.GetHashCode();
        }
    }
}
