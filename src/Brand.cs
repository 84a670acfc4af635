using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace NorviRix;

public static class Brand
{
    /// <summary>
    /// The tray mark, a board outline with two task lines, drawn in ink on a transparent background
    /// at the tray's icon size. The caller owns the returned icon and disposes it.
    /// </summary>
    public static Icon Tray(Color ink)
    {
        var size = SystemInformation.SmallIconSize.Width;
        using var bitmap = new Bitmap(size, size);
        using (var graphics = Graphics.FromImage(bitmap))
        using (var pen = new Pen(ink, Math.Max(1.5f, size / 10f)))
        using (var board = new GraphicsPath())
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.Clear(Color.Transparent);
            float inset = pen.Width, far = size - pen.Width - size / 4f, radius = size / 4f;
            board.AddArc(inset, inset, radius, radius, 180, 90);
            board.AddArc(far, inset, radius, radius, 270, 90);
            board.AddArc(far, far, radius, radius, 0, 90);
            board.AddArc(inset, far, radius, radius, 90, 90);
            board.CloseFigure();
            graphics.DrawPath(pen, board);
            graphics.DrawLine(pen, size * 0.3f, size * 0.4f, size * 0.7f, size * 0.4f);
            graphics.DrawLine(pen, size * 0.3f, size * 0.6f, size * 0.55f, size * 0.6f);
        }
        // An icon file with one PNG image, which the Icon copies and owns with its handle. Header:
        // reserved, type 1 (icon), one image; entry: width, height, no palette, one plane, 32 bits,
        // the image's length and its offset after these 22 bytes.
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        using var file = new MemoryStream();
        using (var writer = new BinaryWriter(file, System.Text.Encoding.UTF8, leaveOpen: true))
        {
            writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
            writer.Write((byte)size); writer.Write((byte)size); writer.Write((short)0);
            writer.Write((short)1); writer.Write((short)32); writer.Write((int)png.Length); writer.Write(22);
            writer.Write(png.ToArray());
        }
        file.Position = 0;
        return new Icon(file);
    }
}
