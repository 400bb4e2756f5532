/*
 * Declares an internal class that has no members and no behaviour.
 */
namespace DocumentGeneration
{
    internal class Q_TemplateBackwardAdapter
    {
    }
}
