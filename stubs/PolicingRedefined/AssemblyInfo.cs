// Stands in for the Policing Redefined add-on's assembly attributes: lets the host example and the
// tests reach the internal host-facing surface (PrHost).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]
