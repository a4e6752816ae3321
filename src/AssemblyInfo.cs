using System.Reflection;

[assembly: AssemblyProduct("Universal IVA Editor")]
[assembly: AssemblyVersion("0.5.3.0")]
[assembly: AssemblyFileVersion("0.5.3.0")]
