namespace MTSP
{
    public partial class MainForm
    {
        /// <summary>
        /// The ways a member row can be shown in the member list.
        /// </summary>
        private enum LIST_VIEW
        {
            LIST_NAME_ONLY,
            LIST_COMMENT_FIRST,
            LIST_COMMENT_ONLY
        }
    }
}
