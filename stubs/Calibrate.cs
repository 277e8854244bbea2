// Stand-in for HALCON's plate calibration (HalconDotNet.HOperatorSet). The marks are dark regions below
// the mean gray value, not HALCON's edges: FindCalibObject takes gap_tolerance and alpha, unused.
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Optimization;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace HalconDotNet
{
    public static partial class HOperatorSet
    {
        class CalibData
        {
            internal double[] Camera;   // f, kappa, sx, sy, cx, cy, width, height
            internal int XNum, YNum;
            internal double MarkDist;
            internal readonly Dictionary<int, Observation> Observations = new Dictionary<int, Observation>();
        }

        class Observation
        {
            internal double[] Points;   // row and column of each mark
            internal double[] Pose;     // tx, ty, tz in mm; alpha, beta, gamma in radians
        }

        static readonly Dictionary<int, CalibData> calibData = new Dictionary<int, CalibData>();
        static int lastCalibDataID;

        public static void GenCaltab(HTuple xNum, HTuple yNum, HTuple markDist, HTuple diameterRatio, HTuple calPlateDescr, HTuple calPlatePSFile)
        {
            int columns = (int)xNum, rows = (int)yNum;
            File.WriteAllText((string)calPlateDescr, string.Format(CultureInfo.InvariantCulture,
                "XNum {0}\nYNum {1}\nMarkDist {2}\nDiameter {3}\n", columns, rows, markDist.D, diameterRatio * markDist));
            // An A4 page, its centre the plate's, in metres.
            var page = new StringBuilder("%!PS\n297.6 421 translate 2834.65 dup scale\n");
            var plate = new CalibData { XNum = columns, YNum = rows, MarkDist = markDist };
            for (int i = 0; i < columns * rows; i++)
                page.AppendFormat(CultureInfo.InvariantCulture, "{0} {1} {2} 0 360 arc fill\n", PlatePoint(plate, i)[0], -PlatePoint(plate, i)[1], diameterRatio * markDist / 2);
            File.WriteAllText((string)calPlatePSFile, page + "showpage\n");
        }

        public static void CreateCalibData(HTuple calibSetup, HTuple numCameras, HTuple numCalibObjects, out HTuple calibDataID)
        {
            // calibSetup, numCameras and numCalibObjects are ignored here: each handle holds one
            // camera and one plate, whereas HALCON sets these up from the arguments.
            calibData[++lastCalibDataID] = new CalibData();
            calibDataID = lastCalibDataID;
        }

        /// <summary>
        /// cameraIdx and cameraType are ignored, and only the eight values after the leading type
        /// entry are kept.
        /// </summary>
        public static void SetCalibDataCamParam(HTuple calibDataID, HTuple cameraIdx, HTuple cameraType, HTuple cameraParam) =>
            calibData[(int)calibDataID].Camera = Camera(cameraParam);

        public static void SetCalibDataCalibObject(HTuple calibDataID, HTuple calibObjIdx, HTuple calibObjDescr)
        {
            var values = File.ReadLines((string)calibObjDescr).Select(line => double.Parse(line.Split(' ')[1], CultureInfo.InvariantCulture)).ToArray();
            var data = calibData[(int)calibDataID];
            data.XNum = (int)values[0];
            data.YNum = (int)values[1];
            data.MarkDist = values[2] * 1000;
        }

        public static void ClearCalibData(HTuple calibDataID) => calibData.Remove((int)calibDataID);

        public static void FindCalibObject(HObject image, HTuple calibDataID, HTuple cameraIdx, HTuple calibObjIdx, HTuple calibObjPoseIdx, HTuple genParamName, HTuple genParamValue)
        {
            var data = calibData[(int)calibDataID];
            int w = image.Width, h = image.Height, count = data.XNum * data.YNum;
            var gray = image.Planes[0];
            double threshold = gray.Average();
            // Dark regions not touching the border: column and row of the centre, area.
            var marks = new List<double[]>();
            var seen = new bool[w * h];
            for (int start = 0; start < w * h; start++)
            {
                if (seen[start] || gray[start] >= threshold) continue;
                var region = new List<int> { start };
                seen[start] = true;
                for (int n = 0; n < region.Count; n++)
                {
                    int p = region[n], x = p % w;
                    foreach (int q in new[] { x > 0 ? p - 1 : -1, x < w - 1 ? p + 1 : -1, p - w, p + w })
                    {
                        if (q < 0 || q >= w * h || seen[q] || gray[q] >= threshold) continue;
                        seen[q] = true;
                        region.Add(q);
                    }
                }
                if (region.All(p => p % w > 0 && p % w < w - 1 && p >= w && p < w * h - w))
                    marks.Add(new[] { region.Average(p => p % w), region.Average(p => p / w), region.Count });
            }
            double median = marks.Select(m => m[2]).OrderBy(a => a).ElementAtOrDefault(marks.Count / 2);
            marks = marks.Where(m => m[2] > median / 2 && m[2] < median * 2).ToList();
            if (marks.Count != count) throw new Exception("找到 " + marks.Count + " 个圆点，应有 " + count + " 个");
            // The corner marks, top left, top right, bottom right, bottom left, order the rest.
            var corners = new[] { marks.OrderBy(m => m[0] + m[1]).First(), marks.OrderBy(m => m[1] - m[0]).First(),
                marks.OrderBy(m => -m[0] - m[1]).First(), marks.OrderBy(m => m[0] - m[1]).First() };
            var cornerIndices = new[] { 0, data.XNum - 1, count - 1, count - data.XNum };
            var toGrid = Homography(corners, cornerIndices.Select(i => new double[] { i % data.XNum, i / data.XNum }).ToArray());
            var observation = new Observation { Points = new double[2 * count] };
            foreach (var mark in marks)
            {
                double depth = toGrid[6] * mark[0] + toGrid[7] * mark[1] + 1;
                int index = (int)(Math.Round((toGrid[3] * mark[0] + toGrid[4] * mark[1] + toGrid[5]) / depth) * data.XNum + Math.Round((toGrid[0] * mark[0] + toGrid[1] * mark[1] + toGrid[2]) / depth));
                observation.Points[2 * index] = mark[1];
                observation.Points[2 * index + 1] = mark[0];
            }
            // The start pose from the homography from the plate to the start camera's image plane (mm).
            var c = data.Camera;
            var H = Homography(cornerIndices.Select(i => PlatePoint(data, i)).ToArray(),
                corners.Select(p => new[] { (p[0] - c[4]) * c[2] / c[0], (p[1] - c[5]) * c[3] / c[0] }).ToArray());
            double scale = 2 / (Math.Sqrt(H[0] * H[0] + H[3] * H[3] + H[6] * H[6]) + Math.Sqrt(H[1] * H[1] + H[4] * H[4] + H[7] * H[7]));
            var r = H.Select(v => v * scale).ToArray();
            double r3x = r[3] * r[7] - r[6] * r[4], r3y = r[6] * r[1] - r[0] * r[7], r3z = r[0] * r[4] - r[3] * r[1];
            observation.Pose = new[] { r[2], r[5], r[8], Math.Atan2(-r3y, r3z), Math.Asin(r3x / Math.Sqrt(r3x * r3x + r3y * r3y + r3z * r3z)), Math.Atan2(-r[1], r[0]) };
            data.Observations[(int)calibObjPoseIdx] = observation;
        }

        public static void GetCalibDataObservPoints(HTuple calibDataID, HTuple cameraIdx, HTuple calibObjIdx, HTuple calibObjPoseIdx, out HTuple row, out HTuple column, out HTuple index, out HTuple pose)
        {
            var observation = calibData[(int)calibDataID].Observations[(int)calibObjPoseIdx];
            row = new HTuple(observation.Points.Where((v, i) => i % 2 == 0).ToArray());
            column = new HTuple(observation.Points.Where((v, i) => i % 2 == 1).ToArray());
            index = Enumerable.Range(0, row.Length).ToArray();
            pose = Pose(observation);
        }

        // The plate's outline through its outer marks.
        public static void GetCalibDataObservContours(out HObject contours, HTuple calibDataID, HTuple contourName, HTuple cameraIdx, HTuple calibObjIdx, HTuple calibObjPoseIdx)
        {
            // contourName is ignored, so every request gets this outline, whereas HALCON chooses
            // the kind of contour by that name.
            var data = calibData[(int)calibDataID];
            var points = data.Observations[(int)calibObjPoseIdx].Points;
            int count = points.Length / 2;
            contours = new HObject { Contours = new List<PointF[]> { new[] { 0, data.XNum - 1, count - 1, count - data.XNum, 0 }
                .Select(i => new PointF((float)points[2 * i + 1], (float)points[2 * i])).ToArray() } };
        }

        public static void GenCrossContourXld(out HObject cross, HTuple row, HTuple column, HTuple size, HTuple angle)
        {
            cross = new HObject { Contours = new List<PointF[]>() };
            for (int i = 0; i < 2 * row.Length; i++)
            {
                double a = angle + i % 2 * Math.PI / 2, dx = Math.Cos(a) * size / 2, dy = -Math.Sin(a) * size / 2;
                cross.Contours.Add(new[] { new PointF((float)(column[i / 2] - dx), (float)(row[i / 2] - dy)), new PointF((float)(column[i / 2] + dx), (float)(row[i / 2] + dy)) });
            }
        }

        // Least squares over f, kappa, sx, cx, cy and every pose, with sy and the image size fixed, in
        // pixels: F = f / sy, A = sx / sy, K = kappa · (sy · half the image diagonal)², cx, cy.
        public static void CalibrateCameras(HTuple calibDataID, out HTuple error)
        {
            var data = calibData[(int)calibDataID];
            if (data.Observations.Count == 0) throw new Exception("没有找到标定板的图像");
            var c = data.Camera;
            double diagonal2 = (c[6] * c[6] + c[7] * c[7]) / 4, unit = c[3] * c[3] * diagonal2;
            var keys = data.Observations.Keys.ToList();
            var observed = Vector<double>.Build.DenseOfEnumerable(keys.SelectMany(key => data.Observations[key].Points));
            Func<Vector<double>, Vector<double>> project = p => Vector<double>.Build.DenseOfEnumerable(keys.SelectMany((key, n) =>
                Enumerable.Range(0, data.XNum * data.YNum).SelectMany(i => Project(p, p.Skip(5 + 6 * n).Take(6).ToArray(), PlatePoint(data, i), diagonal2))));
            var model = ObjectiveFunction.NonlinearModel((p, x) => project(p), observed, observed);
            var best = new LevenbergMarquardtMinimizer(maximumIterations: 500).FindMinimum(model, Vector<double>.Build.DenseOfEnumerable(
                new[] { c[0] / c[3], c[2] / c[3], c[1] * unit, c[4], c[5] }.Concat(keys.SelectMany(key => data.Observations[key].Pose)))).MinimizingPoint;
            var residuals = project(best) - observed;
            error = Math.Sqrt(residuals.DotProduct(residuals) / (observed.Count / 2));
            data.Camera = new[] { best[0] * c[3], best[2] / unit, best[1] * c[3], c[3], best[3], best[4], c[6], c[7] };
            for (int n = 0; n < keys.Count; n++) data.Observations[keys[n]].Pose = best.Skip(5 + 6 * n).Take(6).ToArray();
        }

        public static void GetCalibData(HTuple calibDataID, HTuple itemType, HTuple itemIdx, HTuple dataName, out HTuple dataValue)
        {
            // dataName is ignored here. A camera item always gives the whole parameter tuple, and
            // any other item gives the pose of observation itemIdx[1], whereas HALCON returns the
            // value that is named.
            var data = calibData[(int)calibDataID];
            dataValue = (string)itemType == "camera" ? new HTuple("area_scan_division", data.Camera) : Pose(data.Observations[(int)itemIdx[1]]);
        }

        // HALCON's pose: metres and degrees, then the pose type.
        static HTuple Pose(Observation o) => new HTuple(o.Pose.Take(3).Select(t => t / 1000).Concat(o.Pose.Skip(3).Select(a => a * 180 / Math.PI)).ToArray(), 0);

        // The centre of mark index, from the plate's centre.
        static double[] PlatePoint(CalibData data, int index) =>
            new[] { (index % data.XNum - (data.XNum - 1) / 2.0) * data.MarkDist, (index / data.XNum - (data.YNum - 1) / 2.0) * data.MarkDist };

        // Row and column of a plate point: P = Rx(alpha)·Ry(beta)·Rz(gamma)·Q + t, then the lens.
        static double[] Project(IList<double> camera, double[] pose, double[] q, double diagonal2)
        {
            double ca = Math.Cos(pose[3]), sa = Math.Sin(pose[3]), cb = Math.Cos(pose[4]), sb = Math.Sin(pose[4]), cg = Math.Cos(pose[5]), sg = Math.Sin(pose[5]);
            double x = cb * cg * q[0] - cb * sg * q[1] + pose[0];
            double y = (ca * sg + sa * sb * cg) * q[0] + (ca * cg - sa * sb * sg) * q[1] + pose[1];
            double z = (sa * sg - ca * sb * cg) * q[0] + (sa * cg + ca * sb * sg) * q[1] + pose[2];
            double u = camera[0] * x / z, v = camera[0] * y / z;
            double lens = 2 / (1 + Math.Sqrt(Math.Max(0, 1 - 4 * camera[2] * (u * u + v * v) / diagonal2)));
            return new[] { v * lens + camera[4], u * lens / camera[1] + camera[3] };
        }

        static double[] Homography(double[][] from, double[][] to) =>
            Matrix<double>.Build.DenseOfRowArrays(from.SelectMany((p, k) => new[] {
                new[] { p[0], p[1], 1, 0, 0, 0, -to[k][0] * p[0], -to[k][0] * p[1] },
                new[] { 0, 0, 0, p[0], p[1], 1, -to[k][1] * p[0], -to[k][1] * p[1] } }))
            .Solve(Vector<double>.Build.DenseOfEnumerable(to.SelectMany(p => p))).Concat(new[] { 1.0 }).ToArray();
    }
}
