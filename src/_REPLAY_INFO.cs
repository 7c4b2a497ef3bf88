namespace MTSP
{
    /// <summary>
    /// The replay writer's state that RecordInput keeps through a pointer: P is each player's
    /// pending value (65535 for none), RLE its repeat count, CURRENT the player of the next call.
    /// </summary>
    public unsafe struct _REPLAY_INFO
    {
        public ushort P1ID;
        public fixed ushort P[2];
        public fixed byte RLE[2];
        public int CURRENT;
    }
}
