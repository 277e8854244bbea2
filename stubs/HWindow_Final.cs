// Stand-in for HWindow_Final, HALCON's image window: an image scaled to fit, contours drawn over it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace HalconDotNet
{
    public class HWindow_Final : Control
    {
        readonly List<Tuple<PointF[], Color>> drawn = new List<Tuple<PointF[], Color>>();
        Bitmap bitmap;

        public HObject Image { get; private set; }

        public void HobjectToHimage(HObject image)
        {
            bitmap?.Dispose();
            bitmap = new Bitmap(image.Width, image.Height);
            for (int i = 0; i < image.Width * image.Height; i++)
            {
                var value = image.Planes.Select(plane => (int)Math.Max(0, Math.Min(255, plane[i]))).ToArray();
                bitmap.SetPixel(i % image.Width, i / image.Width, Color.FromArgb(value[0], value[value.Length / 2], value[value.Length - 1]));
            }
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
            if (bitmap == null) return;
            float scale = Math.Min((float)Width / bitmap.Width, (float)Height / bitmap.Height);
            e.Graphics.ScaleTransform(scale, scale);
            e.Graphics.DrawImage(bitmap, 0, 0, bitmap.Width, bitmap.Height);
            // To pixel centres.
            e.Graphics.TranslateTransform(0.5f, 0.5f);
            foreach (var contour in drawn)
                using (var pen = new Pen(contour.Item2, 1.5f / scale))
                    e.Graphics.DrawLines(pen, contour.Item1);
        }
    }
}
