// Stand-in for Aspose.Words.Drawing.Shape (an inline picture), which needs a paid licence key.
// Only what TorleTor's AsposeWordsTool uses: the image's bytes and its size in points.
using System;
using System.Globalization;

namespace Aspose.Words.Drawing
{
    public class Shape : Node
    {
        public Shape(Document doc, byte[] imageBytes, double width, double height) : base(doc)
        {
            ImageBytes = imageBytes;
            Width = width;
            Height = height;
        }

        public byte[] ImageBytes { get; }

        public double Width { get; }

        public double Height { get; }

        internal override string[] Values => new[] { Convert.ToBase64String(ImageBytes), Width.ToString("R", CultureInfo.InvariantCulture), Height.ToString("R", CultureInfo.InvariantCulture) };
    }
}
