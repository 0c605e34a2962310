// Stands in for the police mod's assembly attributes: lets the host example, the tests and the
// data framework stand-in reach the internal host-facing surface (LspdfrHost, owner personas).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]
[assembly: InternalsVisibleTo("CommonDataFramework")]
