// Stand-in for Windows' Active DS type library (the ActiveDs COM interop assembly), which no package
// registry serves: only IADsLargeInteger, with the two members that AdApiCOM reads.
namespace ActiveDs
{
    /// <summary>
    /// A 64-bit directory value (such as a time stamp) split into its high and low 32 bits.
    /// </summary>
    public interface IADsLargeInteger
    {
        int HighPart { get; }

        int LowPart { get; }
    }
}
