/*
 * Describes one table column as an index, a header text and an attribute name.
 */
namespace acad_bimtools
{
    public class TableColumn
    {
        public int Index { get; set; }
        public string Header { get; set; }
        public string AttrName { get; set; }
    }
}
