// The start: does the platform's part and no more. A job 流程1 whose first tool reads the image
// file given on the command line, then the Calibration tool added to it and its form opened.
using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using System;
using System.Windows.Forms;
using ZenviNo;

namespace Example
{
    class ImageSource : ToolBase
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
            var job = new Cthread("流程1");
            var source = new ImageSource(args[0]);
            job.Add(source);
            source.ExeModule();
            UI_Tool.M_instance.jobView.SelectedNode = UI_Tool.M_instance.jobView.Nodes.Add(job.jobName);
            UI_Calibrationl.Instance.Open(new Calibration());
            Application.Run(UI_Tool.M_instance);
        }
    }
}
