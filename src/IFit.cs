namespace Zalveno;

/// <summary>
/// A control reports the height it needs at the width it is handed.
/// </summary>
interface IFit
{
    /// <summary>
    /// Must return a height for any width handed in, with no layout run first.
    /// </summary>
    int FitHeight(int width);
}
