/*
 * Holds one table column's index, header text and attribute name.
 */
namespace acad_mivovo
{
    public class TableColumn
    {
        public int Index { get; set; }
        public string Header { get; set; }
        public string AttrName { get; set; }
    }
}
