// Stands in for the game's plug-in host API: lets the host example and the tests reach the internal
// host-facing surface (see Host.cs), and the police mod's stand-in the names the host gives peds.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]
[assembly: InternalsVisibleTo("LSPD First Response")]
