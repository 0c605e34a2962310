/*
 * Records a warning given to a subject, with a new Id and a UTC issue time assigned at
 * construction.
 */
using System;

namespace pdComp.Data.Models
{
    public class PedWarning
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string SubjectFullName { get; set; }
        public string SubjectDob { get; set; }
        public DateTime IssuedAt { get; set; } = DateTime.UtcNow;
        public string OfficerName { get; set; }
        public string Location { get; set; }
        public string Reason { get; set; }
    }
}
