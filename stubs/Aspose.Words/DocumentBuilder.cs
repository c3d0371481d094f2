// Stand-in for Aspose.Words' DocumentBuilder, which needs a paid licence key. Only what
// TorleTor's AsposeWordsTool uses: a cursor in a paragraph of the in-memory tree, where
// inserted nodes go.
using Aspose.Words.Drawing;
using System.IO;
using System.Linq;

namespace Aspose.Words
{
    public class DocumentBuilder
    {
        private readonly Document _doc;
        private Paragraph _paragraph;
        // Nodes go in before this one; null puts them at the paragraph's end.
        private Node _next;

        /// <summary>Starts at the beginning of the document.</summary>
        public DocumentBuilder(Document doc)
        {
            _doc = doc;
            _paragraph = doc.Descendants().OfType<Paragraph>().FirstOrDefault();
            _next = _paragraph?.Children.FirstOrDefault();
        }

        /// <summary>Moves just after the bookmark's start; false when no bookmark has that name.</summary>
        public bool MoveToBookmark(string bookmarkName)
        {
            Bookmark bookmark = _doc.Range.Bookmarks.FirstOrDefault(b => b.Name == bookmarkName);
            if (bookmark == null)
                return false;
            _paragraph = (Paragraph)bookmark.BookmarkStart.ParentNode;
            _next = _paragraph.Children.SkipWhile(n => n != bookmark.BookmarkStart).Skip(1).FirstOrDefault();
            return true;
        }

        /// <summary>Moves to the end of the last paragraph; a body ending with a table gets an empty paragraph after it, as a Word document always has.</summary>
        public void MoveToDocumentEnd()
        {
            Body body = _doc.Children.OfType<Section>().Last().Children.OfType<Body>().First();
            _paragraph = body.Children.LastOrDefault() as Paragraph;
            if (_paragraph == null)
                body.ChildNodes.Add(_paragraph = new Paragraph(_doc));
            _next = null;
        }

        /// <summary>A line break is a run holding the line-break character.</summary>
        public void InsertBreak(BreakType breakType)
        {
            Insert(new Run(_doc, "\v"));
        }

        public Hyperlink InsertHyperlink(string displayText, string urlOrBookmark, bool isBookmark)
        {
            return (Hyperlink)Insert(new Hyperlink(_doc, displayText, urlOrBookmark, isBookmark));
        }

        /// <summary>Reads the image file (throws when it can't) into a shape of the given size in points.</summary>
        public Shape InsertImage(string fileName, double width, double height)
        {
            return (Shape)Insert(new Shape(_doc, File.ReadAllBytes(fileName), width, height));
        }

        private Node Insert(Node node)
        {
            int index = _next == null ? _paragraph.Children.Count : _paragraph.Children.IndexOf(_next);
            _paragraph.ChildNodes.Insert(index < 0 ? _paragraph.Children.Count : index, node);
            return node;
        }
    }
}
