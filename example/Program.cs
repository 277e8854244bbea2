// The start, doing the platform's part: a job whose first tool reads the image file given, then the
// Calibration tool added to it and its form opened.
using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using System;
using System.Windows.Forms;
using ZenviNo;

namespace Example
{
    public class ImageSource : ToolBase
    {
        readonly string file;

        public ImageSource(string file)
        {
            this.file = file;
        }

        public override bool ExeModule()
        {
            var image = new HImage();
            image.ReadImage(file);
            AddOutPutParam("图像", DataType.Image.ToString(), image);
            return true;
        }
    }

    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            new UI_Tool().Show();
            new UI_Out().Show();
            UI_Tool.M_instance.jobView.SelectedNode = UI_Tool.M_instance.jobView.Nodes.Add(new Cthread("流程1").jobName);
            new ImageSource(args[0]).ExeModule();
            UI_Calibrationl.Instance.Open(new Calibration());
            Application.Run(UI_Tool.M_instance);
        }
    }
}
