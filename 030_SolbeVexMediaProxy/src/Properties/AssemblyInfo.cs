using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SolbeVex.MediaProxy.Tests")]
