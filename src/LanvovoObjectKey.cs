/*
 * Holds an object key: a 32-bit birthbase and a 64-bit identifier.
 */
namespace DocumentGeneration
{
    struct LanvovoObjectKey
    {
        public int Birthbase;
        public long Identifier;

        public LanvovoObjectKey(int ABirthbase, long AIdentifier)
        {
            Birthbase = ABirthbase;
            Identifier = AIdentifier;
        }
    }
}
