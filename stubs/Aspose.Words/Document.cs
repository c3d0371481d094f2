// Stand-in for Aspose.Words' Document and ComHelper, which need a paid licence key. Only what
// TorleTor's AsposeWordsTool uses. A document is kept as a node tree in memory; ComHelper.Open
// and Document.Save read and write the stand-in's own plain format, not .docx: one node a line,
// indented two spaces a level, its type name then its values, each after a tab, with '\', tab,
// CR, LF and line-break characters escaped as \\ \t \r \n \v. For example:
//   Section
//     Body
//       Paragraph
//         BookmarkStart	TitleName
//       Table
//         Row
//           Cell
//             Paragraph
//               Run	text
using Aspose.Words.Drawing;
using Aspose.Words.Tables;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Aspose.Words
{
    public class Document : CompositeNode
    {
        internal Document() : base(null)
        {
            Document = this;
        }

        public Section FirstSection => Children.OfType<Section>().FirstOrDefault();

        public Range Range => new Range(this);

        public void Save(string fileName)
        {
            List<string> lines = new List<string>();
            Write(this, 0, lines);
            File.WriteAllLines(fileName, lines);
        }

        private static void Write(CompositeNode parent, int depth, List<string> lines)
        {
            foreach (Node node in parent.Children)
            {
                IEnumerable<string> values = node.Values.Select(v => v.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\v", "\\v"));
                lines.Add(new string(' ', depth * 2) + string.Join("\t", new[] { node.GetType().Name }.Concat(values)));
                if (node is CompositeNode composite)
                    Write(composite, depth + 1, lines);
            }
        }

        internal static Document Load(string fileName)
        {
            Document doc = new Document();
            // parents[n] takes the nodes indented n levels.
            List<CompositeNode> parents = new List<CompositeNode> { doc };
            foreach (string line in File.ReadAllLines(fileName).Where(l => l.Trim().Length > 0))
            {
                int depth = (line.Length - line.TrimStart(' ').Length) / 2;
                if (depth >= parents.Count)
                    throw new FormatException("Node without a parent: " + line);
                string[] parts = line.TrimStart(' ').Split('\t').Select(Regex.Unescape).ToArray();
                Node node = Create(doc, parts);
                parents[depth].ChildNodes.Add(node);
                parents.RemoveRange(depth + 1, parents.Count - depth - 1);
                if (node is CompositeNode composite)
                    parents.Add(composite);
            }
            return doc;
        }

        private static Node Create(Document doc, string[] parts)
        {
            switch (parts[0])
            {
                case "Section": return new Section(doc);
                case "Body": return new Body(doc);
                case "Paragraph": return new Paragraph(doc);
                case "Table": return new Table(doc);
                case "Row": return new Row(doc);
                case "Cell": return new Cell(doc);
                case "Run": return new Run(doc, parts[1]);
                case "BookmarkStart": return new BookmarkStart(doc, parts[1]);
                case "Hyperlink": return new Hyperlink(doc, parts[1], parts[2], bool.Parse(parts[3]));
                case "Shape": return new Shape(doc, Convert.FromBase64String(parts[1]), double.Parse(parts[2], CultureInfo.InvariantCulture), double.Parse(parts[3], CultureInfo.InvariantCulture));
                default: throw new FormatException("Unknown node: " + parts[0]);
            }
        }
    }

    /// <summary>Opens documents (here in the stand-in's plain format).</summary>
    public class ComHelper
    {
        public Document Open(string fileName)
        {
            return Document.Load(fileName);
        }
    }
}
