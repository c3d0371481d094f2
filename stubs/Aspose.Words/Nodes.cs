// Stand-in for the Aspose.Words document object model (Node, CompositeNode, NodeCollection and
// the story and inline nodes), which needs a paid licence key. Only what TorleTor's
// AsposeWordsTool uses: a real node tree kept in memory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Aspose.Words
{
    public enum BreakType
    {
        LineBreak
    }

    public abstract class Node
    {
        protected Node(Document doc)
        {
            Document = doc;
        }

        public Document Document { get; internal set; }

        public CompositeNode ParentNode { get; internal set; }

        /// <summary>A copy outside the tree; with isCloneChildren the whole subtree is copied.</summary>
        public Node Clone(bool isCloneChildren)
        {
            Node copy = (Node)MemberwiseClone();
            copy.ParentNode = null;
            if (copy is CompositeNode composite)
            {
                composite.Children = new List<Node>();
                if (isCloneChildren)
                    ((CompositeNode)this).Children.ForEach(child => composite.ChildNodes.Add(child.Clone(true)));
            }
            return copy;
        }

        /// <summary>The values written after the node's type in the stand-in's plain file format.</summary>
        internal virtual string[] Values => new string[0];
    }

    public abstract class CompositeNode : Node
    {
        protected CompositeNode(Document doc) : base(doc)
        {
        }

        internal List<Node> Children = new List<Node>();

        /// <summary>A live view of the children: adding or removing through it changes the tree.</summary>
        public NodeCollection ChildNodes => new NodeCollection(this);

        internal IEnumerable<Node> Descendants()
        {
            return Children.SelectMany(child => new[] { child }.Concat((child as CompositeNode)?.Descendants() ?? Enumerable.Empty<Node>()));
        }
    }

    public class NodeCollection : IEnumerable<Node>
    {
        private readonly CompositeNode _parent;

        internal NodeCollection(CompositeNode parent)
        {
            _parent = parent;
        }

        public int Count => _parent.Children.Count;

        public Node this[int index] => _parent.Children[index];

        /// <summary>Appends the node, taking it out of the place it had before.</summary>
        public void Add(Node node)
        {
            Insert(_parent.Children.Count, node);
        }

        internal void Insert(int index, Node node)
        {
            node.ParentNode?.Children.Remove(node);
            node.ParentNode = _parent;
            node.Document = _parent.Document;
            _parent.Children.Insert(index > _parent.Children.Count ? _parent.Children.Count : index, node);
        }

        public void Remove(Node node)
        {
            if (_parent.Children.Remove(node))
                node.ParentNode = null;
        }

        public Node[] ToArray() => _parent.Children.ToArray();

        public IEnumerator<Node> GetEnumerator() => _parent.Children.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Section : CompositeNode
    {
        public Section(Document doc) : base(doc)
        {
        }
    }

    public class Body : CompositeNode
    {
        public Body(Document doc) : base(doc)
        {
        }
    }

    public class Paragraph : CompositeNode
    {
        public Paragraph(Document doc) : base(doc)
        {
        }
    }

    public class Run : Node
    {
        public Run(Document doc, string text) : base(doc)
        {
            Text = text;
        }

        public string Text { get; set; }

        internal override string[] Values => new[] { Text };
    }

    /// <summary>Where a bookmark starts, inside a paragraph.</summary>
    public class BookmarkStart : Node
    {
        public BookmarkStart(Document doc, string name) : base(doc)
        {
            Name = name;
        }

        public string Name { get; }

        internal override string[] Values => new[] { Name };
    }

    /// <summary>A link shown as Text; Address is a bookmark name when IsBookmark, else a URL.</summary>
    public class Hyperlink : Node
    {
        public Hyperlink(Document doc, string text, string address, bool isBookmark) : base(doc)
        {
            Text = text;
            Address = address;
            IsBookmark = isBookmark;
        }

        public string Text { get; }

        public string Address { get; }

        public bool IsBookmark { get; }

        internal override string[] Values => new[] { Text, Address, IsBookmark.ToString() };
    }

    public class Bookmark
    {
        internal Bookmark(BookmarkStart start)
        {
            BookmarkStart = start;
        }

        public BookmarkStart BookmarkStart { get; }

        public string Name => BookmarkStart.Name;
    }

    public class Range
    {
        private readonly CompositeNode _node;

        internal Range(CompositeNode node)
        {
            _node = node;
        }

        /// <summary>The bookmarks in document order.</summary>
        public IEnumerable<Bookmark> Bookmarks => _node.Descendants().OfType<BookmarkStart>().Select(start => new Bookmark(start)).ToList();
    }
}
