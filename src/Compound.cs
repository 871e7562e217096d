namespace ComponentAnalysisEditor
{
    /// <summary>
    /// A compound's identity in a sample: the trace name and its index.
    /// </summary>
    public class Compound
    {
        public Compound()
        {
            Name = "";
        }

        public Compound(string name, int id)
        {
            Name = name ?? "";
            Id = id;
        }

        public int Id { get; set; }

        public string Name { get; set; }
    }
}
