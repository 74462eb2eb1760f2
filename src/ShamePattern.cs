namespace LoinclothOfShame
{
    /// <summary>
    /// The pattern drawn over a look. Solid and None are two names of the one plain value; after
    /// the five drawn patterns come the authored motifs of Motifs.Art, which are not classic.
    /// </summary>
    public enum ShamePattern
    {
        Solid = 0,
        None = 0,
        Stripes,
        Checkers,
        PolkaDots,
        Flowers,
        Hearts,
        Skulls,
    }
}
