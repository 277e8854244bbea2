// Stand-in for HWindow_Final, the HALCON image window control: shows an image scaled to fit and
// draws contours over it, each in its colour.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace HalconDotNet
{
    public class HWindow_Final : Control
    {
        readonly List<Tuple<PointF[], Color>> drawn = new List<Tuple<PointF[], Color>>();
        Bitmap bitmap;

        public HObject Image { get; private set; }

        public HWindow_Final()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
        }

        public void HobjectToHimage(HObject image)
        {
            var old = bitmap;
            bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var bytes = new byte[data.Stride * image.Height];
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                    for (int c = 0; c < 3; c++)
                        bytes[y * data.Stride + x * 3 + c] = (byte)Math.Max(0, Math.Min(255, image.Planes[image.Planes.Length > 2 ? 2 - c : 0][y * image.Width + x]));
            Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
            bitmap.UnlockBits(data);
            old?.Dispose();
            Image = image;
            drawn.Clear();
            Refresh();
        }

        public void DispObj(HObject contours, string color)
        {
            foreach (var contour in contours.Contours) drawn.Add(Tuple.Create(contour, Color.FromName(color)));
            Refresh();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (bitmap == null) return;
            float scale = Math.Min((float)Width / bitmap.Width, (float)Height / bitmap.Height);
            e.Graphics.ScaleTransform(scale, scale);
            e.Graphics.InterpolationMode = InterpolationMode.Bilinear;
            e.Graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
            // A pixel's centre lies half a pixel inside its square.
            e.Graphics.TranslateTransform(0.5f, 0.5f);
            foreach (var contour in drawn)
                using (var pen = new Pen(contour.Item2, 1.5f / scale))
                    e.Graphics.DrawLines(pen, contour.Item1);
        }
    }
}
