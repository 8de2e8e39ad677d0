// Part of the nanoCAD stand-in (plain replacement of the CAD host for this project's bridge).
// The host program's assemblies reach the database internals (e.g. detached view records).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("hostmgd")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("hostPointCloudsMgd")]
