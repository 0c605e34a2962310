/*
 * Keeps one current Persona, which Set replaces and Clear drops; the name and birth-date views
 * return null while none is held.
 */
using LSPD_First_Response.Engine.Scripting.Entities;

namespace pdComp.Tracking
{
    internal class ActiveSubject
    {
        public Persona Persona { get; private set; }

        public bool HasValue => !(Persona is null);

        /// <summary>
        /// Joins forename and surname with a single space, without trimming either part.
        /// </summary>
        public string FullName => Persona is null ? null : Persona.Forename + " " + Persona.Surname;
        public string Dob => Persona is null ? null : Persona.Birthday.ToString("yyyy-MM-dd");

        public void Set(Persona persona)
        {
            Persona = persona;
        }

        public void Clear()
        {
            Persona = null;
        }
    }
}
