using Welletec.Pilot.DataClasses;
using Welletec.Pilot.DataModifier;

namespace Pilot.Xps.Domain
{
    /// <summary>
    /// The XPS service's view of the document server: the modifier's lookups and changes, and people.
    /// </summary>
    public interface IBackend : IModifierBackend
    {
        INPerson GetPerson(int id);
    }
}
