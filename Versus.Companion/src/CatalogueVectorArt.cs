/*
 * Loads a deliberately small subset of SVG from disk, validating every element and attribute as it
 * parses, then paints it with GDI+. Load caps the file size and parses XML with DTDs and external
 * resolution turned off. It requires an SVG-namespace root whose viewBox starts at the origin, and
 * converts each direct child into a VectorShape through ParseShape, rejecting anything unknown.
 * TryLoad wraps Load and turns the expected failures into null. Draw maps the viewBox onto a
 * target rectangle and paints the shapes in document order through DrawShape.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Versus.Companion
{
  internal sealed class CatalogueVectorArt
  {
    /// <summary>
    /// Serves both as the file length cap in Load and as the reader's MaxCharactersInDocument
    /// limit.
    /// </summary>
    public const int MaximumBytes = 128 * 1024;
    /// <summary>
    /// Counts drawable shapes only; title and desc elements are not counted.
    /// </summary>
    public const int MaximumShapes = 128;
    /// <summary>
    /// Caps the numbers in a points attribute, so a polygon or polyline has at most 64 points.
    /// </summary>
    private const int MaximumPointValues = 128;
    private const string SvgNamespace = "http://www.w3.org/2000/svg";

    /// <summary>
    /// Taken from the viewBox width and height; Draw divides the target size by these to get its
    /// scale.
    /// </summary>
    private readonly float canvasWidth;
    private readonly float canvasHeight;
    private readonly VectorShape[] shapes;

    private CatalogueVectorArt(float width, float height, VectorShape[] shapes)
    {
      canvasWidth = width;
      canvasHeight = height;
      this.shapes = shapes;
    }

    /// <summary>
    /// Throws InvalidDataException for every rule broken here; parsing errors surface as
    /// XmlException and file errors as IO or access exceptions.
    /// </summary>
    public static CatalogueVectorArt Load(string path)
    {
      var file = new FileInfo(path);
      // The size is checked before the file is opened, so empty and oversized files never reach
      // the XML reader.
      if (!file.Exists || file.Length < 1L || file.Length > MaximumBytes)
        throw new InvalidDataException("Catalogue artwork is unavailable or too large.");
      XDocument document;
      // Prohibiting DTDs and clearing the resolver stops entity expansion and external fetches;
      // comments and processing instructions are dropped before the element checks below.
      var settings = new XmlReaderSettings
      {
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null,
        IgnoreComments = true,
        IgnoreProcessingInstructions = true,
        MaxCharactersInDocument = MaximumBytes
      };
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
      using (var reader = XmlReader.Create(stream, settings))
        document = XDocument.Load(reader, LoadOptions.None);
      var svg = document.Root;
      if (svg == null || svg.Name.LocalName != "svg" || svg.Name.NamespaceName != SvgNamespace)
        throw new InvalidDataException("Catalogue artwork must use the SVG namespace.");
      // The root may carry only viewBox plus namespace declarations, so attributes such as width
      // or height cause rejection.
      ValidateAttributes(svg, "viewBox");
      var viewBox = Numbers(Required(svg, "viewBox"), 4);
      // For example, "0 0 64 48" gives a 64 by 48 canvas, while "10 0 64 48" or a width of 10001
      // is rejected.
      if (viewBox[0] != 0f || viewBox[1] != 0f ||
          viewBox[2] <= 0f || viewBox[3] <= 0f ||
          viewBox[2] > 10000f || viewBox[3] > 10000f)
        throw new InvalidDataException("Catalogue artwork has an unsupported viewBox.");
      var parsed = new List<VectorShape>();
      // Only direct children are visited, and text between elements is ignored because Elements
      // returns elements alone.
      foreach (var element in svg.Elements())
      {
        if (element.Name.NamespaceName != SvgNamespace)
          throw new InvalidDataException("Catalogue artwork contains a foreign element.");
        var name = element.Name.LocalName;
        if (name == "title" || name == "desc")
        {
          // Metadata is skipped only if it has no child elements, at most 240 characters of text,
          // and no attributes other than namespace declarations.
          if (element.HasElements || element.Value.Length > 240 ||
              element.Attributes().Any(attribute => !attribute.IsNamespaceDeclaration))
            throw new InvalidDataException("Catalogue artwork metadata is invalid.");
          continue;
        }
        if (element.HasElements)
          throw new InvalidDataException("Nested catalogue artwork is not supported.");
        parsed.Add(ParseShape(element, name));
        // Checked after adding, so the 129th drawable shape is the one that triggers the error.
        if (parsed.Count > MaximumShapes)
          throw new InvalidDataException("Catalogue artwork contains too many shapes.");
      }
      if (parsed.Count == 0)
        throw new InvalidDataException("Catalogue artwork does not contain any supported shapes.");
      return new CatalogueVectorArt(viewBox[2], viewBox[3], parsed.ToArray());
    }

    /// <summary>
    /// Returns null for file, access, XML and validation failures; any other exception type still
    /// propagates to the caller.
    /// </summary>
    public static CatalogueVectorArt TryLoad(string path)
    {
      try
      {
        return Load(path);
      }
      catch (IOException)
      {
        return null;
      }
      catch (InvalidDataException)
      {
        return null;
      }
      catch (UnauthorizedAccessException)
      {
        return null;
      }
      catch (XmlException)
      {
        return null;
      }
    }

    public void Draw(Graphics graphics, Rectangle target)
    {
      if (graphics == null)
        throw new ArgumentNullException("graphics");
      // An empty target draws nothing. The saved state is restored in finally, so the transform
      // and smoothing changes never leak to the caller's Graphics.
      if (target.Width <= 0 || target.Height <= 0)
        return;
      var state = graphics.Save();
      try
      {
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.TranslateTransform(target.X, target.Y);
        // Scales each axis independently, so the aspect ratio is not preserved. For example, a 64
        // by 48 canvas drawn into 128 by 96 scales by 2 on both axes, but into 128 by 48 it scales
        // by 2 and 1.
        graphics.ScaleTransform(target.Width / canvasWidth, target.Height / canvasHeight);
        foreach (var shape in shapes)
          DrawShape(graphics, shape);
      }
      finally
      {
        graphics.Restore(state);
      }
    }

    /// <summary>
    /// The paint attributes are read before the element kind is checked, so a bad opacity or color
    /// fails before an unsupported element name would.
    /// </summary>
    private static VectorShape ParseShape(XElement element, string name)
    {
      var shape = new VectorShape
      {
        Kind = name,
        Fill = Color.Transparent,
        Stroke = Color.Transparent,
        StrokeWidth = 0f,
        Opacity = OptionalNumber(element, "opacity", 1f)
      };
      if (shape.Opacity < 0f || shape.Opacity > 1f)
        throw new InvalidDataException("Catalogue artwork opacity is out of range.");
      var fill = Optional(element, "fill", "none");
      var stroke = Optional(element, "stroke", "none");
      // Opacity is folded into the alpha of both colors; Draw never applies it separately.
      shape.Fill = ParseColor(fill, shape.Opacity);
      shape.Stroke = ParseColor(stroke, shape.Opacity);
      // The default stroke width is 1 only when the stroke color is visible. A stroke with opacity
      // 0 therefore defaults to width 0.
      shape.StrokeWidth = OptionalNumber(element, "stroke-width", shape.Stroke.A == 0 ? 0 : 1);
      if (shape.StrokeWidth < 0f || shape.StrokeWidth > 100f)
        throw new InvalidDataException("Catalogue artwork stroke width is out of range.");
      if (name == "rect")
      {
        ValidateAttributes(element, "x", "y", "width", "height", "rx", "fill", "stroke", "stroke-width", "opacity");
        shape.Values = new[]
        {
          RequiredNumber(element, "x"), RequiredNumber(element, "y"),
          RequiredNumber(element, "width"), RequiredNumber(element, "height"),
          OptionalNumber(element, "rx", 0f)
        };
        // Position may be any in-range number, but width and height must be positive and the
        // corner radius non-negative.
        if (shape.Values[2] <= 0f || shape.Values[3] <= 0f || shape.Values[4] < 0f)
          throw new InvalidDataException("Catalogue artwork rectangle is invalid.");
      }
      else if (name == "circle")
      {
        ValidateAttributes(element, "cx", "cy", "r", "fill", "stroke", "stroke-width", "opacity");
        shape.Values = new[]
        {
          RequiredNumber(element, "cx"), RequiredNumber(element, "cy"),
          RequiredNumber(element, "r")
        };
        if (shape.Values[2] <= 0f)
          throw new InvalidDataException("Catalogue artwork circle is invalid.");
      }
      else if (name == "ellipse")
      {
        ValidateAttributes(element, "cx", "cy", "rx", "ry", "fill", "stroke", "stroke-width", "opacity");
        shape.Values = new[]
        {
          RequiredNumber(element, "cx"), RequiredNumber(element, "cy"),
          RequiredNumber(element, "rx"), RequiredNumber(element, "ry")
        };
        if (shape.Values[2] <= 0f || shape.Values[3] <= 0f)
          throw new InvalidDataException("Catalogue artwork ellipse is invalid.");
      }
      else if (name == "line")
      {
        ValidateAttributes(element, "x1", "y1", "x2", "y2", "fill", "stroke", "stroke-width", "opacity");
        shape.Values = new[]
        {
          RequiredNumber(element, "x1"), RequiredNumber(element, "y1"),
          RequiredNumber(element, "x2"), RequiredNumber(element, "y2")
        };
      }
      else if (name == "polygon" || name == "polyline")
      {
        ValidateAttributes(element, "points", "fill", "stroke", "stroke-width", "opacity");
        var values = Numbers(Required(element, "points"), -1);
        // For example, "0,0 10,0 10,10" yields six values and three points. At least two points
        // are required, and an odd count is rejected.
        if (values.Length < 4 || values.Length > MaximumPointValues || values.Length % 2 != 0)
          throw new InvalidDataException("Catalogue artwork points are invalid.");
        shape.Points = new PointF[values.Length / 2];
        for (var index = 0; index < values.Length; index += 2)
          shape.Points[index / 2] = new PointF(values[index], values[index + 1]);
      }
      else
      {
        throw new InvalidDataException("Catalogue artwork contains an unsupported element.");
      }
      // Rejects shapes that would paint nothing, such as opacity 0, which zeroes both alphas, or a
      // visible stroke with an explicit width of 0.
      if (shape.Fill.A == 0 && (shape.Stroke.A == 0 || shape.StrokeWidth == 0f))
        throw new InvalidDataException("Catalogue artwork shape has no visible paint.");
      return shape;
    }

    private static void DrawShape(Graphics graphics, VectorShape shape)
    {
      // The brush and pen are created per shape and disposed afterwards. Each stays null when its
      // paint is invisible, and using tolerates a null resource.
      using (var fillBrush = shape.Fill.A == 0 ? null : new SolidBrush(shape.Fill))
      using (var strokePen = shape.Stroke.A == 0 || shape.StrokeWidth == 0f ?
        null : new Pen(shape.Stroke, shape.StrokeWidth))
      {
        if (shape.Kind == "rect")
        {
          var bounds = new RectangleF(shape.Values[0], shape.Values[1], shape.Values[2], shape.Values[3]);
          // The corner radius is clamped to half the shorter side. For example, a 40 by 20
          // rectangle with rx 15 gets radius 10.
          using (var path = RoundedRectangle(bounds, Math.Min(shape.Values[4], Math.Min(bounds.Width, bounds.Height) / 2f)))
          {
            if (fillBrush != null) graphics.FillPath(fillBrush, path);
            if (strokePen != null) graphics.DrawPath(strokePen, path);
          }
        }
        else if (shape.Kind == "circle")
        {
          var radius = shape.Values[2];
          var bounds = new RectangleF(shape.Values[0] - radius, shape.Values[1] - radius, radius * 2f, radius * 2f);
          if (fillBrush != null) graphics.FillEllipse(fillBrush, bounds);
          if (strokePen != null) graphics.DrawEllipse(strokePen, bounds);
        }
        else if (shape.Kind == "ellipse")
        {
          var bounds = new RectangleF(
            shape.Values[0] - shape.Values[2],
            shape.Values[1] - shape.Values[3],
            shape.Values[2] * 2f,
            shape.Values[3] * 2f);
          if (fillBrush != null) graphics.FillEllipse(fillBrush, bounds);
          if (strokePen != null) graphics.DrawEllipse(strokePen, bounds);
        }
        else if (shape.Kind == "line")
        {
          if (strokePen != null)
            graphics.DrawLine(strokePen, shape.Values[0], shape.Values[1], shape.Values[2], shape.Values[3]);
        }
        else if (shape.Kind == "polygon")
        {
          if (fillBrush != null) graphics.FillPolygon(fillBrush, shape.Points);
          if (strokePen != null) graphics.DrawPolygon(strokePen, shape.Points);
        }
        else if (shape.Kind == "polyline")
        {
          if (strokePen != null) graphics.DrawLines(strokePen, shape.Points);
        }
      }
    }

    /// <summary>
    /// Builds a closed outline from four corner arcs, starting top-left and going clockwise; a
    /// radius of zero or less falls back to a plain rectangle.
    /// </summary>
    private static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
      var path = new GraphicsPath();
      if (radius <= 0f)
      {
        path.AddRectangle(bounds);
        return path;
      }
      var diameter = radius * 2f;
      path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
      path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
      path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0f, 90f);
      path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
      path.CloseFigure();
      return path;
    }

    /// <summary>
    /// Accepts only "none" or a seven-character "#rrggbb". For example, "#ff8000" at opacity 0.5
    /// gives alpha Math.Round(127.5), which is 128.
    /// </summary>
    private static Color ParseColor(string value, float opacity)
    {
      if (value == "none")
        return Color.Transparent;
      if (value == null || value.Length != 7 || value[0] != '#')
        throw new InvalidDataException("Catalogue artwork color is invalid.");
      int red;
      int green;
      int blue;
      if (!int.TryParse(value.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out red) ||
          !int.TryParse(value.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out green) ||
          !int.TryParse(value.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out blue))
        throw new InvalidDataException("Catalogue artwork color is invalid.");
      return Color.FromArgb((int)Math.Round(255f * opacity), red, green, blue);
    }

    private static float RequiredNumber(XElement element, string name)
    {
      return ParseNumber(Required(element, name));
    }

    private static float OptionalNumber(XElement element, string name, float fallback)
    {
      var attribute = element.Attribute(name);
      return attribute == null ? fallback : ParseNumber(attribute.Value);
    }

    private static string Required(XElement element, string name)
    {
      var attribute = element.Attribute(name);
      if (attribute == null)
        throw new InvalidDataException("Catalogue artwork is missing " + name + ".");
      return attribute.Value;
    }

    private static string Optional(XElement element, string name, string fallback)
    {
      var attribute = element.Attribute(name);
      return attribute == null ? fallback : attribute.Value;
    }

    /// <summary>
    /// Parses with the invariant culture, so a decimal comma is never accepted. NaN, infinities and
    /// magnitudes above 20000 are rejected.
    /// </summary>
    private static float ParseNumber(string value)
    {
      float parsed;
      if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ||
          float.IsNaN(parsed) || float.IsInfinity(parsed) || Math.Abs(parsed) > 20000f)
        throw new InvalidDataException("Catalogue artwork number is invalid.");
      return parsed;
    }

    /// <summary>
    /// Passing -1 for expected accepts any count. Whitespace and commas both separate tokens, and
    /// an empty list is always rejected.
    /// </summary>
    private static float[] Numbers(string value, int expected)
    {
      var tokens = value.Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries);
      if ((expected >= 0 && tokens.Length != expected) || tokens.Length == 0)
        throw new InvalidDataException("Catalogue artwork number list is invalid.");
      return tokens.Select(ParseNumber).ToArray();
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, and any namespace-qualified attribute is rejected
    /// even if its local name is allowed.
    /// </summary>
    private static void ValidateAttributes(XElement element, params string[] allowed)
    {
      var allowedSet = new HashSet<string>(allowed, StringComparer.Ordinal);
      foreach (var attribute in element.Attributes())
      {
        if (attribute.IsNamespaceDeclaration)
          continue;
        if (attribute.Name.NamespaceName.Length != 0 || !allowedSet.Contains(attribute.Name.LocalName))
          throw new InvalidDataException("Catalogue artwork contains an unsupported attribute.");
      }
    }

    /// <summary>
    /// Rect, circle, ellipse and line shapes use Values, while polygon and polyline use Points; the
    /// other array stays null.
    /// </summary>
    private sealed class VectorShape
    {
      public string Kind;
      public float[] Values;
      public PointF[] Points;
      public Color Fill;
      public Color Stroke;
      public float StrokeWidth;
      public float Opacity;
    }
  }
}
