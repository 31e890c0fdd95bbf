using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class FrameTests
{
    [Fact]
    public void RitaDrawsTheFrameFromTheTileSheet()
    {
        var src = new Bitmap(280, 186);
        for (int x = 0; x < 280; x++)
            for (int y = 0; y < 186; y++)
                src.SetPixel(x, y, Color.FromArgb(x % 256, y, x / 256 + 1)); // every pixel its own colour
        var form = new skins.Form1();
        form.picSrcPlEdit.Image = src;
        var flags = BindingFlags.NonPublic | BindingFlags.Instance;
        typeof(skins.Form1).GetMethod("Button1_Click", flags).Invoke(form, new object[] { null, EventArgs.Empty });
        var pic = (Bitmap)((PictureBox)typeof(skins.Form1).GetField("PictureBox1", flags).GetValue(form)).Image;
        Assert.Equal(new Size(400, 348), pic.Size);
        // Pieces as destination x, y, width, height, source x, y: corners, first and last top tiles,
        // title, left side row 1, right side row 10, first and last bottom tiles, bottom ends.
        int[,] p = { { 0, 0, 25, 20, 0, 0 }, { 375, 0, 25, 20, 153, 0 }, { 25, 0, 25, 20, 127, 0 }, { 350, 0, 25, 20, 127, 0 },
            { 150, 0, 100, 20, 26, 0 }, { 0, 20, 25, 29, 0, 42 }, { 375, 281, 25, 29, 26, 42 }, { 125, 310, 25, 38, 179, 0 },
            { 225, 310, 25, 38, 179, 0 }, { 0, 310, 125, 38, 0, 72 }, { 250, 310, 150, 38, 126, 72 } };
        for (int i = 0; i < p.GetLength(0); i++)
            foreach (int d in new[] { 0, 1 }) // the piece's top-left and bottom-right pixels
                Assert.Equal(src.GetPixel(p[i, 4] + d * (p[i, 2] - 1), p[i, 5] + d * (p[i, 3] - 1)).ToArgb(),
                    pic.GetPixel(p[i, 0] + d * (p[i, 2] - 1), p[i, 1] + d * (p[i, 3] - 1)).ToArgb());
    }
}
