/*
 * Plain entity holding a Guid id and its display text.
 */
using System;

namespace Informer.Core
{
    public class Entity : IEntity
    {
        public Guid Id { get; set; }
        public string DisplayValue { get; set; }
    }
}
