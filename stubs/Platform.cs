// Plain stand-in for the platform the module plugs into: only what the module and the example call.
using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Kintai.VisionCore
{
    public enum DataType { Bool, Image }

    public enum Format { Byte, Int16 }

    [Serializable]
    public abstract class ToolBase
    {
        [NonSerialized]
        internal Cthread job;
        [NonSerialized]
        Dictionary<string, KeyValuePair<string, object>> outputs;

        protected ToolBase()
        {
            var node = UI_Tool.M_instance?.jobView.SelectedNode;
            if (node != null) Cthread.FindJobByName(node.Text)?.Add(this);
        }

        internal Dictionary<string, KeyValuePair<string, object>> Outputs => outputs ?? (outputs = new Dictionary<string, KeyValuePair<string, object>>());

        public abstract bool ExeModule();

        public Cthread GetJoeName() => job;

        public void AddOutPutParam(string name, string type, object value) => Outputs[name] = new KeyValuePair<string, object>(type, value);
    }

    public class Cthread
    {
        static readonly List<Cthread> jobs = new List<Cthread>();
        public readonly List<ToolBase> tools = new List<ToolBase>();
        public string jobName;

        public Cthread(string name)
        {
            jobName = name;
            jobs.Add(this);
        }

        public static Cthread FindJobByName(string name) => jobs.Find(job => job.jobName == name);

        public void Add(ToolBase tool)
        {
            tool.job = this;
            tools.Add(tool);
        }

        // Links "<tool type>.<output name>", with type and value.
        IEnumerable<Tuple<string, string, object>> Links() =>
            tools.SelectMany(tool => tool.Outputs.Select(o => Tuple.Create(tool.GetType().Name + "." + o.Key, o.Value.Key, o.Value.Value)));

        public string GetoneImage() => Links().First(link => link.Item2 == DataType.Image.ToString()).Item1;

        public object GeOutPutParamByName(string link, DataType dataType) =>
            Links().First(l => l.Item1 == link && l.Item2 == dataType.ToString()).Item3;
    }

    public class HImageEX : HImage
    {
        public Format Format;

        public static HImageEX Instance(HObject image) => (HImageEX)new HImageEX().SetImage(image.Width, image.Height, image.Type, image.Planes);
    }

    public static class Log
    {
        public static void SaveError(Exception ex)
        {
            var line = DateTime.Now + " " + ex;
            Console.Error.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error.log"), line + Environment.NewLine);
        }
    }
}

namespace Kintai.ProductVision
{
    public class UI_Tool : Form
    {
        public static UI_Tool M_instance;
        public TreeView jobView = new TreeView { Dock = DockStyle.Fill };

        public UI_Tool()
        {
            M_instance = this;
            Text = "流程";
            Controls.Add(jobView);
        }
    }

    public class UI_Out : Form
    {
        public static UI_Out M_instance;
        public RichTextBox richTextBox1 = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };

        public UI_Out()
        {
            M_instance = this;
            Text = "输出";
            Controls.Add(richTextBox1);
        }

        public void Output(string text, Color color)
        {
            richTextBox1.SelectionStart = richTextBox1.TextLength;
            richTextBox1.SelectionColor = color;
            richTextBox1.AppendText(text + "\n");
        }

        public void OutputMsg(string text, Color color) => Output(text, color);
    }

    public class cTextBox : TextBox
    {
        public string TextStr
        {
            get => Text;
            set => Text = value;
        }
    }

    public class linkControls : TextBox
    {
        public DataType DataType { get; set; } = DataType.Image;
    }
}
