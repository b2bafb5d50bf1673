namespace acad_bimtools.Detail.Objects
{
    /// <summary>
    /// The XML delivered beside a construction detail's drawing: the detail's name, which becomes its
    /// block name, and the scale it is inserted at.
    /// </summary>
    public class Detail
    {
        public string Name { get; set; }
        public double Scale { get; set; }
    }
}
