using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace IconChanger2026;

internal static class IcoConverter
{
    static readonly int[] Sizes = [256, 48, 32, 16];

    /// <summary>
    /// An .ico is copied as it is. Any other image becomes an .ico with one PNG frame for each of
    /// the sizes, the image scaled to fit and centred on a transparent square.
    /// </summary>
    public static void CreateIcon(string source, string target)
    {
        if (Path.GetExtension(source).Equals(".ico", StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(source, target, true);
            return;
        }
        List<byte[]> frames;
        using (var image = Image.FromFile(source))
        {
            frames = Sizes.Select(size => Png(image, size)).ToList();
        }
        using var writer = new BinaryWriter(File.Create(target));
        writer.Write((short)0);
        writer.Write((short)1);
        writer.Write((short)frames.Count);
        var offset = 6 + 16 * frames.Count;
        for (var i = 0; i < frames.Count; i++)
        {
            // Width and height are one byte each, where 0 stands for 256.
            writer.Write((byte)Sizes[i]);
            writer.Write((byte)Sizes[i]);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(frames[i].Length);
            writer.Write(offset);
            offset += frames[i].Length;
        }
        frames.ForEach(writer.Write);
    }

    static byte[] Png(Image image, int size)
    {
        using var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            var scale = Math.Min((double)size / image.Width, (double)size / image.Height);
            var width = Math.Max(1, (int)Math.Round(image.Width * scale));
            var height = Math.Max(1, (int)Math.Round(image.Height * scale));
            graphics.DrawImage(image, (size - width) / 2, (size - height) / 2, width, height);
        }
        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        return stream.ToArray();
    }
}
