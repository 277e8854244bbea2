// Stand-in for MVTec HALCON's HalconDotNet: a small working replacement written for this module,
// with only the members it calls. This file: tuples, images and contours; the calibration is in
// Calibrate.cs, the distortion correction in Distortion.cs. Image sizes come width first, as in HALCON.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace HalconDotNet
{
    [Serializable]
    public class HTuple
    {
        internal readonly List<object> Values = new List<object>();

        public HTuple(params object[] values)
        {
            foreach (var value in values)
            {
                if (value is HTuple tuple) Values.AddRange(tuple.Values);
                else if (value is Array array) foreach (var item in array) Values.Add(item);
                else Values.Add(value);
            }
        }

        public static implicit operator HTuple(int value) => new HTuple(value);
        public static implicit operator HTuple(double value) => new HTuple(value);
        public static implicit operator HTuple(string value) => new HTuple(value);
        public static implicit operator HTuple(int[] values) => new HTuple(values);
        public static implicit operator double(HTuple tuple) => tuple.D;
        public static explicit operator string(HTuple tuple) => (string)tuple.Values[0];

        public HTuple this[int index]
        {
            get => new HTuple(Values[index]);
            set
            {
                while (Values.Count <= index) Values.Add(0);
                Values[index] = value.Values[0];
            }
        }

        public int Length => Values.Count;
        public double D => Convert.ToDouble(Values[0]);
        public override string ToString() => Length == 1 ? Values[0].ToString() : "[" + string.Join(", ", Values) + "]";
    }

    public class HObject
    {
        internal int Width, Height;
        internal string Type;
        internal double[][] Planes;
        internal List<PointF[]> Contours;

        public bool IsInitialized() => Planes != null || Contours != null;

        internal void SetImage(int width, int height, string type, double[][] planes)
        {
            Width = width;
            Height = height;
            Type = type;
            Planes = planes;
        }
    }

    public class HImage : HObject
    {
        public void ReadImage(string fileName)
        {
            using (var stream = File.OpenRead(fileName))
            using (var bitmap = new Bitmap(stream))
            {
                int w = bitmap.Width, h = bitmap.Height;
                var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var bytes = new byte[data.Stride * h];
                Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
                bitmap.UnlockBits(data);
                bool gray = (bitmap.Flags & (int)ImageFlags.ColorSpaceGray) != 0;
                var planes = new double[gray ? 1 : 3][];
                for (int c = 0; c < planes.Length; c++)
                {
                    planes[c] = new double[w * h];
                    for (int y = 0; y < h; y++)
                        for (int x = 0; x < w; x++)
                            planes[c][y * w + x] = bytes[y * data.Stride + x * 3 + 2 - c];
                }
                SetImage(w, h, "byte", planes);
            }
        }

        public HTuple CountChannels() => Planes.Length;

        public HImage Rgb1ToGray()
        {
            var gray = new double[Width * Height];
            for (int i = 0; i < gray.Length; i++)
                gray[i] = Math.Round(0.299 * Planes[0][i] + 0.587 * Planes[1][i] + 0.114 * Planes[2][i]);
            var image = new HImage();
            image.SetImage(Width, Height, Type, new[] { gray });
            return image;
        }

        public void GetImageSize(out HTuple width, out HTuple height) => HOperatorSet.GetImageSize(this, out width, out height);
    }

    public static partial class HOperatorSet
    {
        public static void GetImageSize(HObject image, out HTuple width, out HTuple height)
        {
            width = image.Width;
            height = image.Height;
        }

        public static void GetImageType(HObject image, out HTuple type) => type = image.Type;
    }
}
