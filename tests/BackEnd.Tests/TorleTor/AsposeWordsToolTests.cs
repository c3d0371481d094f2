/*
 * Exercises the AsposeWordsTool helpers for bookmarks, table cells, table cloning and deletion,
 * and cell images. The document is a small one opened from a text template. That template holds
 * one bookmarked paragraph and two one-row tables; the first table has a cell with two runs and a
 * cell that is empty. Each test writes the template into a TempDir and opens it through ComHelper.
 * It then walks the Aspose.Words object model directly to see what the helper changed.
 */
using System.IO;
using System.Linq;
using Aspose.Words;
using Aspose.Words.Tables;
using TorleTor;
using Xunit;

namespace BackEnd.Tests.TorleTorTests
{
    /// <summary>Report filling through the Aspose.Words stand-in, on a template in its plain format.</summary>
    public class AsposeWordsToolTests
    {
        /// <summary>
        /// Indentation nests each node under the one above, and a tab separates a node type from
        /// its name or text. Table 0, cell (0,0) holds the runs old and second; cell (0,1) has an
        /// empty paragraph; table 1, cell (0,0) holds t2.
        /// </summary>
        private const string Template =
            "Section\n  Body\n    Paragraph\n      BookmarkStart\tTitle\n" +
            "    Table\n      Row\n        Cell\n          Paragraph\n            Run\told\n            Run\tsecond\n        Cell\n          Paragraph\n" +
            "    Table\n      Row\n        Cell\n          Paragraph\n            Run\tt2\n";

        private static Document Open(TempDir dir, string text = Template)
        {
            return new ComHelper().Open(dir.File("report.doc", text));
        }

        /// <summary>
        /// Only tables that are direct children of the first section's body count, in document
        /// order.
        /// </summary>
        private static Table[] Tables(Document doc)
        {
            return ((Body)doc.FirstSection.ChildNodes[0]).ChildNodes.OfType<Table>().ToArray();
        }

        private static string[] Texts(Cell cell)
        {
            // Reads only the runs of the cell's first paragraph, which is where the template and
            // SetCellValue put text.
            return cell.FirstParagraph.ChildNodes.OfType<Run>().Select(r => r.Text).ToArray();
        }

        [Fact]
        public void BookmarkGetsALinkedValueThatIsSaved()
        {
            using (var dir = new TempDir())
            {
                Document doc = Open(dir);
                var builder = new DocumentBuilder(doc);
                // Bookmark names match with case, so the lower-case title finds nothing and the
                // value ignored never reaches the document.
                AsposeWordsTool.SetBookmarkVal(doc, builder, "title", "ignored");
                AsposeWordsTool.SetBookmarkVal(doc, builder, "Title", "报告");
                Bookmark mark = AsposeWordsTool.GetBookmark(doc, builder, "Title");
                // After setting, the bookmark's paragraph holds the BookmarkStart and exactly one
                // Hyperlink. Its text is the value, its address is the bookmark name, and it is
                // flagged as a bookmark link.
                var link = Assert.IsType<Hyperlink>(mark.BookmarkStart.ParentNode.ChildNodes.Single(n => !(n is BookmarkStart)));
                Assert.Equal(new object[] { "报告", "Title", true }, new object[] { link.Text, link.Address, link.IsBookmark });
            }
        }

        [Fact]
        public void CellValueReplacesOrAppends()
        {
            using (var dir = new TempDir())
            {
                Table table = Tables(Open(dir))[0];
                Cell cell = AsposeWordsTool.GetCell(table, 0, 0);
                // Without the append flag the cell's two runs collapse into a single run holding
                // the new text. With the flag the text is added to that same run after a CR LF.
                AsposeWordsTool.SetCellValue(cell, "new");
                Assert.Equal(new[] { "new" }, Texts(cell));
                AsposeWordsTool.SetCellValue(cell, "more", true);
                Assert.Equal(new[] { "new\r\nmore" }, Texts(cell));
                Cell empty = AsposeWordsTool.GetCell(table, 0, 1);
                // Appending to an empty cell adds no leading line break.
                AsposeWordsTool.SetCellValue(empty, "first", true);
                Assert.Equal(new[] { "first" }, Texts(empty));
                // A row or column out of range gives null rather than throwing, and SetCellValue
                // accepts a null cell without error.
                Assert.Null(AsposeWordsTool.GetCell(table, 3, 0));
                Assert.Null(AsposeWordsTool.GetCell(table, 0, 2));
                AsposeWordsTool.SetCellValue(null, "x");
            }
        }

        [Fact]
        public void TablesAreClonedAtTheEndAndDeleted()
        {
            using (var dir = new TempDir())
            {
                Document doc = Open(dir);
                var builder = new DocumentBuilder(doc);
                // With no index the second table (index 1) is cloned, as its t2 text shows, and
                // the copy is appended as the last table of the body.
                Table clone = AsposeWordsTool.CloneTable(doc, builder);
                Assert.Equal(new[] { "t2" }, Texts(AsposeWordsTool.GetCell(clone, 0, 0)));
                Table[] tables = Tables(doc);
                Assert.Equal(3, tables.Length);
                Assert.Same(clone, tables[2]);
                Assert.NotSame(tables[1], clone);
                var body = (Body)clone.ParentNode;
                // The body node just before the clone is a paragraph whose last run is a single
                // vertical tab.
                Assert.Equal("\v", ((Run)((Paragraph)body.ChildNodes[body.ChildNodes.Count - 2]).ChildNodes.Last()).Text);
                // An index past the end clones the first table.
                Assert.Equal(new[] { "old", "second" }, Texts(AsposeWordsTool.GetCell(AsposeWordsTool.CloneTable(doc, builder, 9), 0, 0)));

                // Deleting index 0 removes the first table, and index 9 deletes nothing. After two
                // clones and one delete, three tables remain and the former second table comes
                // first.
                AsposeWordsTool.DelTable(doc, 0);
                AsposeWordsTool.DelTable(doc, 9);
                Assert.Equal(3, Tables(doc).Length);
                Assert.Same(tables[1], Tables(doc)[0]);
                // A document with no tables has nothing to clone, so CloneTable returns null.
                Assert.Null(AsposeWordsTool.CloneTable(Open(dir, "Section\n  Body\n    Paragraph\n"), builder));
            }
        }

        [Fact]
        public void ImageGoesOnlyIntoAnEmptyCell()
        {
            using (var dir = new TempDir())
            {
                Document doc = Open(dir);
                var builder = new DocumentBuilder(doc);
                Table table = Tables(doc)[0];
                string image = dir.File("a.png", "PNG");
                // Cell (0,0) already holds two runs, so no image is added and the child count
                // stays at 2.
                AsposeWordsTool.SetCellImage(builder, AsposeWordsTool.GetCell(table, 0, 0), image);
                Assert.Equal(2, AsposeWordsTool.GetCell(table, 0, 0).FirstParagraph.ChildNodes.Count);
                // A path to a missing image file adds nothing, even to an empty cell.
                AsposeWordsTool.SetCellImage(builder, AsposeWordsTool.GetCell(table, 0, 1), Path.Combine(dir.Path, "none.png"));
                Assert.Equal(0, AsposeWordsTool.GetCell(table, 0, 1).FirstParagraph.ChildNodes.Count);
                // The width and height arguments are set on the Shape inserted as the paragraph's
                // first child.
                AsposeWordsTool.SetCellImage(builder, AsposeWordsTool.GetCell(table, 0, 1), image, 100, 50);
                var shape = Assert.IsType<Aspose.Words.Drawing.Shape>(AsposeWordsTool.GetCell(table, 0, 1).FirstParagraph.ChildNodes[0]);
                Assert.Equal(new[] { 100.0, 50.0 }, new[] { shape.Width, shape.Height });
            }
        }
    }
}
