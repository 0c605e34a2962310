// Stands in for the game's plug-in host API: lets the host example, the tests and the other
// stand-ins reach the internal host-facing surface (see Host.cs).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("pdComp.Tests")]
[assembly: InternalsVisibleTo("LSPD First Response")]
[assembly: InternalsVisibleTo("PolicingRedefined")]
[assembly: InternalsVisibleTo("CommonDataFramework")]
[assembly: InternalsVisibleTo("StopThePed")]
[assembly: InternalsVisibleTo("CalloutInterfaceAPI")]
[assembly: InternalsVisibleTo("CalloutInterface")]
