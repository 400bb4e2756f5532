/*
 * Pairs a numeric block ID with its IR path string, used to record the parent chain while nested
 * blocks are filled.
 */
namespace DocumentGeneration
{
    struct LanvovoBlockId
    {
        public long Id;
        public string IRPath;

        public LanvovoBlockId(long AId, string AIRPath)
        {
            Id = AId;
            IRPath = AIRPath;
        }

        public override string ToString()
        {
            return string.Format(@"ID : {0}, IRPath : {1}", Id, IRPath);
        }
    }
}
