// Stands in for the Common Data Framework add-on's assembly attributes: lets the host example and
// the tests reach the internal host-facing surface (setters of the CDF-only fields, CdfHost).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]
