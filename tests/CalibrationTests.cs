/*
 * Tests for the calibration tool, driven through its shared form the way a user would use it.
 * Helpers build a job whose image source supplies a picture and load a folder of views through a
 * file dialog that is accepted automatically. They then type settings and click the calibrate
 * button. The tests check the load grid, the fitted camera, run results and a serialize round
 * trip. The form, tool window and output window are single instances shared by every test, so
 * state from one test can carry into the next.
 */
using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using MathNet.Numerics;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using Xunit;
using Example;
using ZenviNo;

namespace Tests
{
    public class CalibrationTests
    {
        // views/: the default 7 × 7 plate seen by this camera (640 × 480) in six poses, and no plate.
        const double F = 0.008, Kappa = -6000, Cell = 5e-6, Cx = 326, Cy = 236, MarkDist = 0.00375;

        static UI_Calibrationl Form => UI_Calibrationl.Instance;

        public CalibrationTests()
        {
            // xUnit builds a new instance per test, so this guard makes sure the tool and output
            // windows are created only once and later tests reuse them.
            if (UI_Tool.M_instance != null) return;
            new UI_Tool();
            new UI_Out();
        }

        /// <summary>
        /// A fresh folder per call keeps tests from seeing each other's files.
        /// </summary>
        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calibration-" + Guid.NewGuid())).FullName;

        static string Save(string folder, string name, Color color)
        {
            // 64 × 48 on purpose: it differs from the 640 × 480 views, which the size-mismatch
            // test relies on.
            using (var bitmap = new Bitmap(64, 48))
            {
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
                bitmap.Save(Path.Combine(folder, name));
            }
            return Path.Combine(folder, name);
        }

        // views/ copied, the plate-less image listed first.
        static string Views([CallerFilePath] string source = "")
        {
            var folder = Folder();
            foreach (var file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(source), "views"))) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            // Each pass renames a plate-less file to none0.png, none1.png and so on, until the
            // listing returns a "none" file first. The views folder must hold a file whose name
            // starts with "none", or the index throws.
            for (int n = 0; !Directory.GetFiles(folder)[0].Contains("none"); n++) File.Move(Directory.GetFiles(folder, "none*")[0], Path.Combine(folder, "none" + n + ".png"));
            return folder;
        }

        // A job selected in the job tree, its first tool having output file's image.
        static Cthread Job(string file)
        {
            var job = new Cthread(Guid.NewGuid().ToString());
            // New tools link to the job selected in this tree, so the node must be selected before
            // any Calibration is built.
            UI_Tool.M_instance.jobView.SelectedNode = UI_Tool.M_instance.jobView.Nodes.Add(job.jobName);
            new ImageSource(file).ExeModule();
            return job;
        }

        // The load as a user runs it: the dialog starts at the desktop, here folder, and is accepted.
        static void Load(Calibration tool, string folder)
        {
            // The dialog opens at the desktop folder, which is resolved from this variable, so
            // pointing it at folder makes the dialog start there.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", folder);
            // The timer must start before LoadImageFromDirectory, because that call blocks while
            // the modal dialog pumps messages. Every 200 ms the tick looks for the newest form
            // with an accept button, stops itself and clicks that button.
            using (var timer = new Timer { Interval = 200 })
            {
                timer.Tick += (s, e) =>
                {
                    var dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.AcceptButton != null);
                    if (dialog == null) return;
                    timer.Stop();
                    dialog.AcceptButton.PerformClick();
                };
                timer.Start();
                tool.LoadImageFromDirectory();
            }
        }

        // A new tool calibrated on the views in folder from the form, with the settings typed in.
        static Calibration Calibrated(string folder)
        {
            var tool = new Calibration();
            Form.Open(tool);
            Load(tool, folder);
            Form.cTextBox4.TextStr = Form.cTextBox3.TextStr = "5";
            Form.cTextBox2.TextStr = "8.4";
            ((Button)Form.Controls.Find("标定", true)[0]).PerformClick();
            return tool;
        }

        // The largest distance of a mark in image from the line through its row.
        static double Bending(HObject image)
        {
            // This writes the 7 × 7 plate description to the working directory so that the marks
            // can be found in image.
            HOperatorSet.GenCaltab(7, 7, MarkDist, 0.5, "plate.descr", "plate.ps");
            HOperatorSet.CreateCalibData("calibration_object", 1, 1, out HTuple id);
            // The camera is seeded with the true values, because only the observed mark positions
            // are used.
            HOperatorSet.SetCalibDataCamParam(id, 0, new HTuple(), new HTuple("area_scan_division", F, 0, Cell, Cell, Cx, Cy, 640, 480));
            HOperatorSet.SetCalibDataCalibObject(id, 0, "plate.descr");
            HOperatorSet.FindCalibObject(image, id, 0, 0, 0, new HTuple(), new HTuple());
            // The points come row after row, seven per row, so indexes 7i to 7i+6 form row i.
            HOperatorSet.GetCalibDataObservPoints(id, 0, 0, 0, out HTuple rows, out HTuple columns, out _, out _);
            return Enumerable.Range(0, 7).Max(i =>
            {
                double[] x = Enumerable.Range(7 * i, 7).Select(k => columns[k].D).ToArray(), y = Enumerable.Range(7 * i, 7).Select(k => rows[k].D).ToArray();
                // Fit.Line returns (intercept, slope). Example: x = 0, 1, 2 and y = 10, 10, 11 fit
                // 9.83 + 0.5x, giving residuals 0.17, 0.33 and 0.17, so that row scores 0.33.
                var line = Fit.Line(x, y);
                return x.Select((e, k) => Math.Abs(line.Item1 + line.Item2 * e - y[k])).Max();
            });
        }

        /// <summary>
        /// Column 1 holds the file name of each loaded image.
        /// </summary>
        static string[] GridNames() => Form.dataGridView1.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToArray();

        static HImageEX Output(Cthread job) => (HImageEX)job.GeOutPutParamByName("Calibration.图像", DataType.Image);

        /// <summary>
        /// The last non-empty line is the newest message the tool wrote.
        /// </summary>
        static string LastOutput() => UI_Out.M_instance.richTextBox1.Lines.Last(line => line != "");

        [Fact]
        public void NewToolLinksToTheFirstImageOfTheSelectedJob()
        {
            var job = Job(Save(Folder(), "a.png", Color.Red));
            var tool = new Calibration();
            // Building the tool is enough to link it to the selected job's image output; nothing
            // is set by hand.
            Assert.Equal("ImageSource.图像", Form.linkControls1.Text);
            Assert.Same(job.GeOutPutParamByName("ImageSource.图像", DataType.Image), tool.h_image);
        }

        [Fact]
        public void LoadReadsTheFolderImagesAsGrayAndStopsAtAnUnreadableOne()
        {
            var folder = Folder();
            Save(folder, "colour.png", Color.FromArgb(200, 100, 50));
            Save(folder, "white.png", Color.White);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");
            var tool = new Calibration();
            Load(tool, folder);
            Assert.Equal(new[] { "colour.png", "white.png" }, GridNames().OrderBy(n => n));
            // D_images is keyed by the 1-based row position as a string, so row index 0 maps to
            // key "1".
            var colour = (HImage)tool.D_images[(Array.IndexOf(GridNames(), "colour.png") + 1).ToString()];
            Assert.Equal(1, (int)colour.CountChannels());
            // 124 matches the weighted gray sum 0.299·200 + 0.587·100 + 0.114·50 = 124.2.
            Assert.Equal(124, colour.Planes[0][0]);
            Assert.Same(tool.D_images["1"], Form.hWindow_Final1.Image);

            // The empty "png" still gets a grid row (3 rows), but D_images holds only the images
            // listed before it. If it sits at row index 2, the count is 2.
            File.WriteAllText(Path.Combine(folder, "broken.png"), "");
            Load(tool, folder);
            Assert.Equal(3, GridNames().Length);
            Assert.Equal(Array.IndexOf(GridNames(), "broken.png"), tool.D_images.Count);
        }

        [Fact]
        public void ClickingARowShowsItsImage()
        {
            var tool = new Calibration();
            Load(tool, Views());
            // The column index is 1 and the row index is 1, so the second row is clicked and key
            // "2" is shown.
            tool.ClickResultDgv(new DataGridViewCellEventArgs(1, 1));
            Assert.Same(tool.D_images["2"], Form.hWindow_Final1.Image);
        }

        [Fact]
        public void CalibrationFindsTheCameraThatMadeTheViews()
        {
            var tool = Calibrated(Views());
            // Kappa is negative, so 1.1·Kappa = −6600 is the lower bound and 0.9·Kappa = −5400 the
            // upper one. F must be within 1 % and the centre within 8 pixels.
            Assert.InRange(tool.resultF, 0.99 * F, 1.01 * F);
            Assert.InRange(tool.resultKappa, 1.1 * Kappa, 0.9 * Kappa);
            Assert.InRange(tool.resultCx, Cx - 8, Cx + 8);
            Assert.InRange(tool.resultCy, Cy - 8, Cy + 8);
            Assert.InRange(double.Parse(Form.cTextBox23.TextStr), 0, 0.5);
            foreach (DataGridViewRow row in Form.dataGridView1.Rows)
                Assert.Equal(((string)row.Cells[1].Value).StartsWith("none") ? "  X" : "  √", row.Cells[2].Value);
            Assert.Equal("标定结果：标定成功", Form.result.Text);
        }

        [Fact]
        public void OpeningTheFormShowsTheToolsValuesAlsoWhenNeverCalibrated()
        {
            // Open must fill the boxes from the tool itself, both for a set XNum and for the
            // default of 7.
            Form.Open(new Calibration { XNum = 9 });
            Assert.Equal("9", Form.cTextBox8.TextStr);
            Form.Open(new Calibration());
            Assert.Equal("7", Form.cTextBox8.TextStr);
            Assert.Equal("", Form.cTextBox23.TextStr);
            Assert.Equal("1", Form.cTextBox25.TextStr);
        }

        [Fact]
        public void RunWithoutInputOrWithAnotherSizeFails()
        {
            var job = Job(Save(Folder(), "a.png", Color.Gray));
            // An output that the job lacks gives the no-input message before any size check is
            // made.
            var tool = new Calibration { Linkstring = "ImageSource.无此输出" };
            Assert.False(tool.ExeModule());
            Assert.Equal("无图像输入", LastOutput());
            tool.Linkstring = "ImageSource.图像";
            Assert.False(tool.ExeModule());
            Assert.Equal("图像大小不一致，无法标定映射", LastOutput());
            Assert.Equal(false, job.GeOutPutParamByName("Calibration.模块运行状态", DataType.Bool));
        }

        [Fact]
        public void RunOutputsTheImageWithTheDistortionCorrected()
        {
            var folder = Views();
            // The job is built before Calibrated, so the new tool links to view5's image.
            var job = Job(Path.Combine(folder, "view5.png"));
            var tool = Calibrated(folder);
            Assert.True(tool.ExeModule());
            Assert.Equal(true, job.GeOutPutParamByName("Calibration.模块运行状态", DataType.Bool));
            Assert.Equal(Format.Byte, Output(job).Format);
            Assert.Equal(new[] { 640, 480 }, new[] { Output(job).Width, Output(job).Height });
            // After correction, the rows of marks must bend at most half as much as in the raw
            // view.
            Assert.InRange(Bending(Output(job)), 0, Bending(tool.h_image) / 2);
        }

        [Fact]
        public void ASavedAndReloadedToolKeepsItsCalibration()
        {
            var folder = Views();
            var job = Job(Path.Combine(folder, "view5.png"));
            var saved = Calibrated(folder);
            saved.ExeModule();
            var corrected = Output(job);
            var stream = new MemoryStream();
            // This is a BinaryFormatter round trip. The original tool is removed, so only the
            // deserialized copy runs, and it must give a new image with the same pixels.
            new BinaryFormatter().Serialize(stream, saved);
            stream.Position = 0;
            job.tools.Remove(saved);
            job.Add((Calibration)new BinaryFormatter().Deserialize(stream));
            Assert.True(job.tools.Last().ExeModule());
            Assert.NotSame(corrected, Output(job));
            Assert.Equal(corrected.Planes[0], Output(job).Planes[0]);
        }
    }
}
