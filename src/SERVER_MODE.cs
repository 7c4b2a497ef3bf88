namespace MTSP
{
    public partial class MainForm
    {
        /// <summary>
        /// Whether this program hosts the lobby, joined one, or stays offline (the startup dialog
        /// was cancelled).
        /// </summary>
        internal enum SERVER_MODE
        {
            OFFLINE,
            SERVER,
            CLIENT
        }
    }
}
