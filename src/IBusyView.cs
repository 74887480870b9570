namespace CysaLin
{
    /// <summary>
    /// Implemented by views that may be mid-operation.
    /// </summary>
    internal interface IBusyView
    {
        /// <summary>
        /// True while the view has work running.
        /// </summary>
        bool IsBusy { get; }
    }
}
