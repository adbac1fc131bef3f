using System.Reflection;
using renvaTix.Product;

[assembly: AssemblyVersion(BuildInfo.ProductVersionStr)]
[assembly: AssemblyFileVersion(BuildInfo.FileVersionStr)]
