namespace GALNONIX.Satmon.CoreLib
{
    /// <summary>
    /// The mark drawn at each sample of a plot line. Point is a plain pixel (a filled dot in the
    /// legend); None draws no mark.
    /// </summary>
    public enum PointSymbol
    {
        None,
        Point,
        Circle,
        Cross,
        Diamond,
        Square,
        Triangle
    }
}
