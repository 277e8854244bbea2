using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using ZenviNo;

namespace Tests
{
    class Source : ToolBase
    {
        internal HImage image = new HImage();

        public override bool ExeModule()
        {
            AddOutPutParam("图像", DataType.Image.ToString(), image);
            return true;
        }
    }

    public partial class CalibrationTests
    {
        static UI_Calibrationl Form => UI_Calibrationl.Instance;

        public CalibrationTests()
        {
            if (UI_Tool.M_instance != null) return;
            new UI_Tool();
            new UI_Out();
        }

        static string Folder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "calibration-" + Guid.NewGuid())).FullName;

        static string Save(string folder, string name, Color color)
        {
            var file = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(64, 48))
            {
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
                bitmap.Save(file, name.EndsWith(".bmp") ? ImageFormat.Bmp : ImageFormat.Png);
            }
            return file;
        }

        // A job selected in the job tree, whose source has output the image of file.
        static Cthread Job(string file, out Source source)
        {
            var job = new Cthread(Guid.NewGuid().ToString());
            UI_Tool.M_instance.jobView.SelectedNode = UI_Tool.M_instance.jobView.Nodes.Add(job.jobName);
            source = new Source();
            source.image.ReadImage(file);
            source.ExeModule();
            return job;
        }

        // Runs the load as the user does: the folder dialog starts at the desktop, which is folder.
        static void Load(Calibration tool, string folder)
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", folder);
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

        static string[] GridNames() => Form.dataGridView1.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[1].Value).ToArray();

        static string LastOutput() => UI_Out.M_instance.richTextBox1.Lines.Last(line => line != "");

        [Fact]
        public void NewToolLinksToTheFirstImageOfTheSelectedJob()
        {
            var job = Job(Save(Folder(), "a.png", Color.Red), out var source);
            var tool = new Calibration();
            Assert.Same(job, tool.GetJoeName());
            Assert.Equal("Source.图像", tool.Linkstring);
            Assert.Equal("Source.图像", Form.linkControls1.Text);
            Assert.Same(source.image, tool.h_image);
        }

        [Fact]
        public void LoadReadsTheFolderImagesAsGrayAndStopsAtAnUnreadableOne()
        {
            var folder = Folder();
            Save(folder, "colour.png", Color.FromArgb(200, 100, 50));
            Save(folder, "gray.bmp", Color.Gray);
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not an image");
            var tool = new Calibration();
            Load(tool, folder);
            Assert.Equal(new[] { "colour.png", "gray.bmp" }, GridNames().OrderBy(n => n));
            Assert.Equal(2, tool.D_images.Count);
            var colour = (HImage)tool.D_images[(Array.IndexOf(GridNames(), "colour.png") + 1).ToString()];
            Assert.Equal(1, (int)colour.CountChannels());
            Assert.Equal(124, colour.Planes[0][0]);
            Assert.Same(tool.D_images["1"], Form.hWindow_Final1.Image);

            File.WriteAllText(Path.Combine(folder, "broken.png"), "not a png");
            Load(tool, folder);
            Assert.Equal(3, GridNames().Length);
            Assert.Equal(Array.IndexOf(GridNames(), "broken.png"), tool.D_images.Count);
        }

        [Fact]
        public void ClickingARowShowsItsImage()
        {
            var folder = Folder();
            Save(folder, "a.png", Color.White);
            Save(folder, "b.png", Color.Black);
            var tool = new Calibration();
            Load(tool, folder);
            tool.ClickResultDgv(new DataGridViewCellEventArgs(1, 1));
            Assert.Same(tool.D_images["2"], Form.hWindow_Final1.Image);
        }

        [Fact]
        public void OpeningTheFormShowsTheToolsValuesAlsoWhenNeverCalibrated()
        {
            var other = new Calibration { XNum = 9 };
            other.tolerance = 3;
            Form.Open(other);
            Assert.Equal("9", Form.cTextBox8.TextStr);
            Form.Open(new Calibration());
            Assert.Equal("7", Form.cTextBox8.TextStr);
            Assert.Equal("2.2", Form.cTextBox4.TextStr);
            Assert.Equal("0", Form.cTextBox16.TextStr);
            Assert.Equal("", Form.cTextBox23.TextStr);
            Assert.Equal("1", Form.cTextBox24.TextStr);
            Assert.Equal("1", Form.cTextBox25.TextStr);
        }

        [Fact]
        public void RunWithoutInputOrWithAnotherSizeFails()
        {
            var job = Job(Save(Folder(), "a.png", Color.Gray), out _);
            var tool = new Calibration { Linkstring = "Source.无此输出" };
            Assert.False(tool.ExeModule());
            Assert.Equal("无图像输入", LastOutput());
            tool.Linkstring = "Source.图像";
            Assert.False(tool.ExeModule());
            Assert.Equal("图像大小不一致，无法标定映射", LastOutput());
            Assert.Equal(false, job.GeOutPutParamByName("Calibration.模块运行状态", DataType.Bool));
        }
    }
}
