/*
 * Plain contact data: a Guid identifier and a name, implementing IContact.
 */
using System;

namespace Informer.Core
{
    /// <summary>
    /// Контакт
    /// </summary>
    public class Contact : IContact
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}
