// Stand-in for Aspose.Words.Tables (Table, Row, Cell), which needs a paid licence key. Only what
// TorleTor's AsposeWordsTool uses, as nodes of the in-memory tree.
using System.Linq;

namespace Aspose.Words.Tables
{
    public class Table : CompositeNode
    {
        public Table(Document doc) : base(doc)
        {
        }

        public RowCollection Rows => new RowCollection(this);
    }

    public class Row : CompositeNode
    {
        public Row(Document doc) : base(doc)
        {
        }

        public CellCollection Cells => new CellCollection(this);
    }

    public class Cell : CompositeNode
    {
        public Cell(Document doc) : base(doc)
        {
        }

        public Paragraph FirstParagraph => Children.OfType<Paragraph>().FirstOrDefault();
    }

    public class RowCollection : NodeCollection
    {
        internal RowCollection(Table table) : base(table)
        {
        }

        public new Row this[int index] => (Row)base[index];
    }

    public class CellCollection : NodeCollection
    {
        internal CellCollection(Row row) : base(row)
        {
        }

        public new Cell this[int index] => (Cell)base[index];
    }
}
