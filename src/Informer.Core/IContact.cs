/*
 * Describes a contact entity: the identifier from IEntity plus a name.
 */
namespace Informer.Core
{
    public interface IContact : IEntity
    {
        /// <summary>
        /// Имя
        /// </summary>
        string Name { get; }

    }
}
