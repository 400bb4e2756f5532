/*
 * Declares a class with no members; nothing in it runs.
 */
namespace DocumentGeneration
{
    class Q_DocumentBookmarkBuilder
    {
    }
}
