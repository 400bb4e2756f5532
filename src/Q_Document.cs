/*
 * An empty class with no fields, methods or behavior of its own.
 */
namespace DocumentGeneration
{
    class Q_Document
    {
    }
}
