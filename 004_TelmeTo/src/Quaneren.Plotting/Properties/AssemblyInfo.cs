using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Quaneren.Tests")]
