// Stand-in for HALCON's radial distortion correction (HalconDotNet.HOperatorSet).
using System;
using System.Linq;

namespace HalconDotNet
{
    public static partial class HOperatorSet
    {
        // Cells scaled by the undistorted to distorted radius at the farthest corner: the whole view stays.
        public static void ChangeRadialDistortionCamPar(HTuple mode, HTuple camParamIn, HTuple kappaOut, out HTuple camParamOut)
        {
            // mode is ignored, and the full-view scaling described above is always used, whereas
            // HALCON chooses among fixed, fullsize, adaptive and preserve_resolution by that
            // argument.
            var c = Camera(camParamIn);
            double u = Math.Max(c[4], c[6] - c[4]) * c[2], v = Math.Max(c[5], c[7] - c[5]) * c[3], ratio = 1 / (1 + c[1] * (u * u + v * v));
            camParamOut = new HTuple("area_scan_division", c[0], kappaOut, c[2] * ratio, c[3] * ratio, c[4], c[5], c[6], c[7]);
        }

        // For each camParamOut pixel, the camParamIn row and column of the same ray.
        public static void GenRadialDistortionMap(out HObject map, HTuple camParamIn, HTuple camParamOut, HTuple mapType)
        {
            double[] a = Camera(camParamIn), b = Camera(camParamOut);
            int w = (int)b[6], h = (int)b[7];
            // mapType is ignored: the map is always two real planes of rows and columns, whatever
            // HALCON map type is requested.
            var planes = new[] { new double[w * h], new double[w * h] };
            for (int i = 0; i < w * h; i++)
            {
                double u = (i % w - b[4]) * b[2], v = (i / w - b[5]) * b[3], scale = a[0] / b[0] / (1 + b[1] * (u * u + v * v));
                u *= scale;
                v *= scale;
                double lens = 2 / (1 + Math.Sqrt(Math.Max(0, 1 - 4 * a[1] * (u * u + v * v))));
                planes[0][i] = v * lens / a[3] + a[5];
                planes[1][i] = u * lens / a[2] + a[4];
            }
            map = new HObject().SetImage(w, h, "real", planes);
        }

        // Each pixel sampled bilinearly from image where the map points, 0 outside.
        public static void MapImage(HObject image, HObject map, out HObject imageMapped)
        {
            int w = image.Width;
            var planes = image.Planes.Select(plane => new double[map.Width * map.Height]).ToArray();
            for (int i = 0; i < planes[0].Length; i++)
            {
                double row = map.Planes[0][i], column = map.Planes[1][i];
                int r = (int)Math.Floor(row), c = (int)Math.Floor(column), j = r * w + c;
                if (r < 0 || c < 0 || r + 1 >= image.Height || c + 1 >= w) continue;
                double y = row - r, x = column - c;
                for (int k = 0; k < planes.Length; k++)
                {
                    var p = image.Planes[k];
                    double value = (1 - y) * ((1 - x) * p[j] + x * p[j + 1]) + y * ((1 - x) * p[j + w] + x * p[j + w + 1]);
                    planes[k][i] = image.Type == "byte" ? Math.Round(value) : value;
                }
            }
            imageMapped = new HObject().SetImage(map.Width, map.Height, image.Type, planes);
        }

        static double[] Camera(HTuple camParam) => Enumerable.Range(1, 8).Select(i => camParam[i].D).ToArray();
    }
}
