/*
 * Declares a data writer type that has no members of its own.
 */
namespace ComponentAnalysisEditor
{
    class SimpleDataWriter : IDataWriter
    {

    }
}
