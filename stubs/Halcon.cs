// Stand-in for MVTec HALCON's HalconDotNet, only what the module calls: tuples and images here, the
// calibration in Calibrate.cs, distortion in Distortion.cs. Sizes come width first, as in HALCON.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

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
        public override string ToString() => string.Join(", ", Values);
    }

    public class HObject
    {
        internal int Width, Height;
        internal string Type;
        internal double[][] Planes;
        internal List<PointF[]> Contours;

        public bool IsInitialized() => Planes != null || Contours != null;

        internal HObject SetImage(int width, int height, string type, double[][] planes)
        {
            Width = width;
            Height = height;
            Type = type;
            Planes = planes;
            return this;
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
                var colors = Enumerable.Range(0, w * h).Select(i => bitmap.GetPixel(i % w, i / w)).ToArray();
                var channels = new Func<Color, double>[] { c => c.R, c => c.G, c => c.B };
                // A file is read as one channel whenever every pixel is grey, so a colour file
                // whose content happens to be grey loses two channels, whereas HALCON keeps the
                // file's own channel count.
                int count = colors.All(c => c.R == c.G && c.G == c.B) ? 1 : 3;
                SetImage(w, h, "byte", channels.Take(count).Select(channel => colors.Select(channel).ToArray()).ToArray());
            }
        }

        public HTuple CountChannels() => Planes.Length;

        public HImage Rgb1ToGray() =>
            (HImage)new HImage().SetImage(Width, Height, Type, new[] { Planes[0].Select((red, i) => Math.Round(0.299 * red + 0.587 * Planes[1][i] + 0.114 * Planes[2][i])).ToArray() });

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
