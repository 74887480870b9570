namespace CysaLin.Services
{
    /// <summary>
    /// How files are grouped into folders when classifying.
    /// </summary>
    internal enum FileClassificationMode
    {
        ByType,
        ByExtension,
        ByDay,
        ByMonth,
        ByYear
    }
}
