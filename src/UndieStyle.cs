namespace LoinclothOfShame
{
    /// <summary>
    /// What the look is worn as. Classic tints the loincloth leg item; None hides it and tints the
    /// body plainly; the last four are cut from the body texture by the style mask's r, g, b and a.
    /// </summary>
    public enum UndieStyle
    {
        Classic = 0,
        None,
        Briefs,
        Bikini,
        Thong,
        Boxers,
    }
}
