// Stand-in for the word-processing engine's fields, bookmarks, pictures and sections: only what
// src/ calls, written from those callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DevExpress.XtraRichEdit;

namespace DevExpress.XtraRichEdit.API.Native
{
    public class Field
    {
        private SubDocument FDocument;

        internal Field(SubDocument ADocument, DocumentRange ACodeRange, DocumentRange AResultRange)
        {
            FDocument = ADocument;
            CodeRange = ACodeRange;
            ResultRange = AResultRange;
        }

        public DocumentRange CodeRange { get; private set; }
        public DocumentRange ResultRange { get; private set; }

        public DocumentRange Range
        {
            get { return FDocument.CreateRange(CodeRange.Start.FPos, ResultRange.End.FPos - CodeRange.Start.FPos); }
        }

        /// <summary>
        /// A DATE field's result becomes today's date, in its \@ format if it has one; other
        /// fields keep their result.
        /// </summary>
        internal void Update()
        {
            string vCode = FDocument.GetText(CodeRange).Trim();
            if (!vCode.StartsWith("DATE", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            Match vFormat = Regex.Match(vCode, "\\\\@\\s*\"([^\"]*)\"|\\\\@\\s*(\\S+)");
            CultureInfo vCulture = FDocument.FServer.Options.Fields.UseCurrentCultureDateTimeFormat ? CultureInfo.CurrentCulture : CultureInfo.InvariantCulture;
            string vText = vFormat.Success ? DateTime.Today.ToString(vFormat.Groups[1].Success ? vFormat.Groups[1].Value : vFormat.Groups[2].Value, vCulture) : DateTime.Today.ToString("d", vCulture);
            int vSeparator = ResultRange.Start.FPos;
            FDocument.DeleteSpan(vSeparator, ResultRange.End.FPos);
            FDocument.InsertItems(vSeparator, SubDocument.TextToItems(vText), false);
            CodeRange.End.FPos = vSeparator;
            ResultRange.Start.FPos = vSeparator;
            ResultRange.End.FPos = vSeparator + vText.Length;
        }
    }

    public class FieldCollection
    {
        private SubDocument FDocument;

        internal FieldCollection(SubDocument ADocument)
        {
            FDocument = ADocument;
        }

        private List<Field> Sorted()
        {
            return FDocument.FFields.OrderBy(f => f.CodeRange.Start.FPos).ToList();
        }

        public int Count
        {
            get { return FDocument.FFields.Count; }
        }

        public Field this[int AIndex]
        {
            get { return Sorted()[AIndex]; }
        }

        /// <summary>
        /// In this stub only DATE fields get a new result. DevExpress updates other field types as
        /// well, such as PAGE or DOCPROPERTY.
        /// </summary>
        public void Update()
        {
            Sorted().ForEach(f => f.Update());
        }
    }

    public class Bookmark
    {
        internal Bookmark(string AName, DocumentRange ARange)
        {
            Name = AName;
            Range = ARange;
        }

        public string Name { get; private set; }
        public DocumentRange Range { get; private set; }
    }

    public class ReadOnlyBookmarkCollection : List<Bookmark>
    {
        internal ReadOnlyBookmarkCollection(IEnumerable<Bookmark> ABookmarks) : base(ABookmarks)
        {
        }
    }

    public class BookmarkCollection
    {
        private SubDocument FDocument;

        internal BookmarkCollection(SubDocument ADocument)
        {
            FDocument = ADocument;
        }

        /// <summary>
        /// The bookmarks inside the range, in document order.
        /// </summary>
        public ReadOnlyBookmarkCollection Get(DocumentRange ARange)
        {
            return new ReadOnlyBookmarkCollection(FDocument.FBookmarks.Where(b => b.Range.Start >= ARange.Start && b.Range.End <= ARange.End).OrderBy(b => b.Range.Start.FPos));
        }

        public Bookmark Create(DocumentRange ARange, string AName)
        {
            Bookmark vExisting = FDocument.FBookmarks.FirstOrDefault(b => b.Name == AName);
            if (vExisting != null && FDocument.FServer.Options.Bookmarks.ConflictNameResolution == ConflictNameAction.Skip)
            {
                return vExisting;
            }
            // With Rename, this stub removes the existing bookmark of that name and puts the new
            // one in its place. DevExpress instead keeps both bookmarks and gives the new one a
            // different name.
            FDocument.FBookmarks.Remove(vExisting);
            Bookmark vBookmark = new Bookmark(AName, FDocument.CreateRange(ARange.Start.FPos, ARange.Length));
            FDocument.FBookmarks.Add(vBookmark);
            return vBookmark;
        }
    }

    public enum ShapeType
    {
        Picture = 0,
        TextBox = 1,
    }

    public enum TextWrappingType
    {
        Square = 0,
        Tight = 1,
        Through = 2,
        TopAndBottom = 3,
        BehindText = 4,
        InFrontOfText = 5,
        InLineWithText = 6,
    }

    public class DocumentImageSource
    {
        internal byte[] FBytes;

        public static DocumentImageSource FromStream(Stream AStream)
        {
            return new DocumentImageSource { FBytes = Document.ReadAll(AStream) };
        }

        /// <summary>
        /// The pixel size from a PNG or JPEG header; empty for anything else.
        /// </summary>
        internal SizeF PixelSize
        {
            get
            {
                byte[] b = FBytes;
                if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
                {
                    return new SizeF(BigEndian(b, 16), BigEndian(b, 20));
                }
                for (int i = 2; b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && i + 9 < b.Length; i += 2 + (b[i + 2] << 8 | b[i + 3]))
                {
                    if (b[i] == 0xFF && b[i + 1] >= 0xC0 && b[i + 1] <= 0xC3)
                    {
                        return new SizeF(b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                    }
                }
                return SizeF.Empty;
            }
        }

        internal bool IsPng
        {
            get { return FBytes.Length > 4 && FBytes[1] == 'P'; }
        }

        private static int BigEndian(byte[] ABytes, int AOffset)
        {
            return ABytes[AOffset] << 24 | ABytes[AOffset + 1] << 16 | ABytes[AOffset + 2] << 8 | ABytes[AOffset + 3];
        }
    }

    public class PictureFormat
    {
        private Shape FShape;

        internal PictureFormat(Shape AShape)
        {
            FShape = AShape;
        }

        public void SetPicture(DocumentImageSource ASource)
        {
            FShape.FImage = ASource;
        }
    }

    /// <summary>
    /// An inline picture; its size is kept in the image's pixels.
    /// </summary>
    public class Shape
    {
        internal DocumentImageSource FImage;

        internal Shape(DocumentImageSource AImage)
        {
            FImage = AImage;
            Size = AImage.PixelSize;
        }

        internal Shape Clone()
        {
            return new Shape(FImage) { Size = Size, LockAspectRatio = LockAspectRatio, TextWrapping = TextWrapping };
        }

        public ShapeType Type
        {
            // This stub always reports Picture. DevExpress reports the actual kind of shape, such
            // as TextBox.
            get { return ShapeType.Picture; }
        }

        /// <summary>
        /// This stub keeps Size and OriginalSize in image pixels. DevExpress reports them in the
        /// document's measurement units.
        /// </summary>
        public SizeF Size { get; set; }

        public float Height
        {
            get { return Size.Height; }
        }

        public SizeF OriginalSize
        {
            get { return FImage.PixelSize; }
        }

        public bool LockAspectRatio { get; set; }

        public TextWrappingType TextWrapping { get; set; }

        public PictureFormat PictureFormat
        {
            get { return new PictureFormat(this); }
        }
    }

    public class ReadOnlyShapeCollection : List<Shape>
    {
        internal ReadOnlyShapeCollection(IEnumerable<Shape> AShapes) : base(AShapes)
        {
        }
    }

    public class ShapeCollection
    {
        private SubDocument FDocument;

        internal ShapeCollection(SubDocument ADocument)
        {
            FDocument = ADocument;
        }

        public ReadOnlyShapeCollection Get(DocumentRange ARange)
        {
            return new ReadOnlyShapeCollection(FDocument.FItems.Skip(ARange.Start.FPos).Take(ARange.Length).Select(i => i.Owner).OfType<Shape>());
        }

        /// <summary>
        /// Only a PNG or JPEG picture is inserted; any other file is refused.
        /// </summary>
        public Shape InsertPicture(DocumentPosition APosition, DocumentImageSource ASource)
        {
            // This stub refuses any image that is not PNG or JPEG. DevExpress also accepts formats
            // such as BMP and GIF.
            if (ASource.PixelSize.IsEmpty)
            {
                throw new ArgumentException("The file is not a PNG or JPEG picture.");
            }
            Shape vShape = new Shape(ASource);
            FDocument.InsertItems(APosition.FPos, new List<DocumentItem> { new DocumentItem(DocumentItem.ObjectMark, vShape) }, false);
            return vShape;
        }
    }

    public enum HeaderFooterType
    {
        First = 0,
        Odd = 1,
        Even = 2,
    }

    public class Section
    {
        private RichEditDocumentServer FServer;
        internal Dictionary<HeaderFooterType, SubDocument> FHeaders = new Dictionary<HeaderFooterType, SubDocument>();
        internal Dictionary<HeaderFooterType, SubDocument> FFooters = new Dictionary<HeaderFooterType, SubDocument>();

        internal Section(RichEditDocumentServer AServer)
        {
            FServer = AServer;
        }

        internal SubDocument Get(Dictionary<HeaderFooterType, SubDocument> AParts, HeaderFooterType AType)
        {
            if (!AParts.ContainsKey(AType))
            {
                AParts[AType] = new SubDocument(FServer);
            }
            return AParts[AType];
        }

        public bool HasHeader(HeaderFooterType AType)
        {
            return FHeaders.ContainsKey(AType);
        }

        public bool HasFooter(HeaderFooterType AType)
        {
            return FFooters.ContainsKey(AType);
        }

        public SubDocument BeginUpdateHeader(HeaderFooterType AType)
        {
            return Get(FHeaders, AType);
        }

        public SubDocument BeginUpdateFooter(HeaderFooterType AType)
        {
            return Get(FFooters, AType);
        }

        /// <summary>
        /// The body is empty in this stub, because edits made to the returned sub-document already
        /// take effect. DevExpress finishes the header update here.
        /// </summary>
        public void EndUpdateHeader(SubDocument ADocument)
        {
        }

        public void EndUpdateFooter(SubDocument ADocument)
        {
        }
    }

    public class SectionCollection : IEnumerable<Section>
    {
        private Section FSection;

        internal SectionCollection(Section ASection)
        {
            FSection = ASection;
        }

        public IEnumerator<Section> GetEnumerator()
        {
            // This stub always enumerates exactly one section. A DevExpress document can hold
            // several.
            return new List<Section> { FSection }.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
