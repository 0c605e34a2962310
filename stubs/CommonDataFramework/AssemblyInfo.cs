// Stands in for the Common Data Framework add-on's assembly attributes: lets the tests reach the
// internal host-facing surface (CdfHost).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("pdComp.Tests")]
