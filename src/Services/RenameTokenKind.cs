namespace CysaLin.Services
{
    /// <summary>
    /// Kinds of pieces a rename pattern is built from.
    /// </summary>
    internal enum RenameTokenKind
    {
        OriginalName,
        Separator,
        Text,
        Sequence,
        Date
    }
}
