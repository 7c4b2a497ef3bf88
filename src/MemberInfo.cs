using System.Net;

namespace MTSP
{
    public partial class MainForm
    {
        /// <summary>
        /// TYPE indexes NameColor: 0 the lobby's host, 1 a member who joined. STATE: 0 free,
        /// 1 resting, 2 in a match, 3 spectating from 0, 4 spectating from 1.
        /// </summary>
        public class MemberInfo
        {
            public ushort ID;
            public string NAME;
            public string COMMENT;
            public byte TYPE;
            public uint STATE;
            public IPEndPoint IP_EP;
        }
    }
}
