namespace WELDETEC.Soft32Updater.SearchFramework
{
    /// <summary>
    /// Messages of the searchers.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Start was called before SetCallbackMethod.
        /// </summary>
        public static readonly string ErrorCallbackProcedureNotSet = "Не задан обработчик результата поиска";
    }
}
