/*
 * Lets the test assembly reach the internal members of this library.
 */
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("HydraTION.Tests")]
