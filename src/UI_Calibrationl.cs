/*
 * Builds the settings form for the plate calibration tool and hands each button's work to the
 * Calibration object given to Open. The constructor lays out every control once, in order, into a
 * right-docked flow panel beside the image window: the input link, nine plate and camera inputs,
 * three buttons, the result grid and label, then fifteen further boxes. The form is a single
 * instance shared through Instance. Open must run before any button or grid click, since those
 * handlers call members of the tool field, which stays null until then. Calibrate copies the nine
 * inputs onto the tool before running its calibration.
 */
using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using Ookii.Dialogs.WinForms;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZenviNo
{
    //标定板标定模块的窗体
    public class UI_Calibrationl : Form
    {
        /// <summary>
        /// Holds the one form that Instance returns; it is created on the first access and reused
        /// after that.
        /// </summary>
        static UI_Calibrationl instance;
        readonly FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 380, AutoScroll = true };
        Calibration tool;

        internal HWindow_Final hWindow_Final1 = new HWindow_Final { Dock = DockStyle.Fill };
        internal DataGridView dataGridView1 = new DataGridView { Width = 350, Height = 160, AllowUserToAddRows = false, ReadOnly = true, RowHeadersVisible = false };
        internal linkControls linkControls1 = new linkControls { Width = 250 };
        internal Label result = new Label { Width = 350 };
        internal ProgressDialog progressDialog1 = new ProgressDialog(), progressDialog2 = new ProgressDialog();
        /// <summary>
        /// Where a box sits in the panel depends on the order it is created in, not on its number:
        /// boxes 8 down to 2, then 24 and 25, are the inputs Calibrate parses, and the rest are
        /// placed after the grid and label.
        /// </summary>
        internal cTextBox cTextBox2, cTextBox3, cTextBox4, cTextBox5, cTextBox6, cTextBox7, cTextBox8, cTextBox9, cTextBox10,
            cTextBox11, cTextBox12, cTextBox13, cTextBox14, cTextBox15, cTextBox16, cTextBox17, cTextBox18, cTextBox19,
            cTextBox20, cTextBox21, cTextBox22, cTextBox23, cTextBox24, cTextBox25;

        public static UI_Calibrationl Instance => instance ?? (instance = new UI_Calibrationl());

        UI_Calibrationl()
        {
            Text = "标定板标定";
            Size = new Size(1150, 760);
            Controls.Add(hWindow_Final1);
            Controls.Add(panel);
            // Each caption and its control are added one right after the other, so in the wrapping
            // flow panel a caption always comes just before the control it names.
            Add("输入图像", linkControls1);
            cTextBox8 = Box("X方向圆点数");
            cTextBox7 = Box("Y方向圆点数");
            cTextBox6 = Box("圆点间距(mm)");
            cTextBox5 = Box("直径间距比");
            cTextBox4 = Box("像元宽(μm)");
            cTextBox3 = Box("像元高(μm)");
            cTextBox2 = Box("焦距(mm)");
            cTextBox24 = Box("间隙容差");
            cTextBox25 = Box("平滑系数");
            // The lambdas read tool when they are clicked, not when they are built, so they act on
            // whichever Calibration the latest Open supplied.
            Button("加载图像", (s, e) => tool.LoadImageFromDirectory());
            Button("标定", (s, e) => Calibrate());
            Button("运行", (s, e) =>
            {
                // The link typed in the box is copied onto the tool before ExeModule runs, so an
                // edited link takes effect without reopening the form.
                tool.Linkstring = linkControls1.Text;
                tool.ExeModule();
            });
            foreach (var column in new[] { "序号", "图像名称", "结果" }) dataGridView1.Columns.Add(column, column);
            // Every cell click goes straight to the tool, including clicks on a column header,
            // which arrive with a row index of -1.
            dataGridView1.CellClick += (s, e) => tool.ClickResultDgv(e);
            // Adding these here, between the buttons and the second block of boxes, is what fixes
            // their place in the flow.
            panel.Controls.AddRange(new Control[] { dataGridView1, result });
            cTextBox15 = Box("像元宽(μm)");
            cTextBox19 = Box("像元高(μm)");
            cTextBox14 = Box("焦距(mm)");
            cTextBox18 = Box("Kappa");
            cTextBox13 = Box("中心列Cx");
            cTextBox17 = Box("中心行Cy");
            cTextBox12 = Box("图像高度");
            cTextBox16 = Box("图像宽度");
            cTextBox11 = Box("X(mm)");
            cTextBox10 = Box("Y(mm)");
            cTextBox9 = Box("Z(mm)");
            cTextBox22 = Box("Xr(°)");
            cTextBox21 = Box("Yr(°)");
            cTextBox20 = Box("Zr(°)");
            cTextBox23 = Box("标定误差");
        }

        /// <summary>
        /// Calling Open again with another Calibration just swaps the tool and reloads the link
        /// text into the same form.
        /// </summary>
        public void Open(Calibration calibration)
        {
            tool = calibration;
            linkControls1.Text = tool.Linkstring;
            tool.LoadFrom();
            Show();
        }

        void Add(string caption, Control box)
        {
            panel.Controls.Add(new Label { Text = caption, Width = 100, TextAlign = ContentAlignment.MiddleRight });
            panel.Controls.Add(box);
        }

        cTextBox Box(string caption)
        {
            var box = new cTextBox { Width = 70 };
            Add(caption, box);
            return box;
        }

        void Button(string text, EventHandler click)
        {
            // Name is set to the caption as well as Text, so a button can be looked up in the
            // panel's Controls by its caption.
            var button = new Button { Name = text, Text = text, Width = 110 };
            button.Click += click;
            panel.Controls.Add(button);
        }

        void Calibrate()
        {
            try
            {
                // int.Parse and double.Parse use the current culture, so the decimal separator
                // typed into the boxes must match the system's.
                tool.XNum = int.Parse(cTextBox8.TextStr);
                tool.YNum = int.Parse(cTextBox7.TextStr);
                tool.span = double.Parse(cTextBox6.TextStr);
                tool.radiusDistanceRaute = double.Parse(cTextBox5.TextStr);
                tool.pixelW = double.Parse(cTextBox4.TextStr);
                tool.pixelH = double.Parse(cTextBox3.TextStr);
                tool.f = double.Parse(cTextBox2.TextStr);
                tool.tolerance = double.Parse(cTextBox24.TextStr);
                tool.alpha = double.Parse(cTextBox25.TextStr);
            }
            catch (Exception ex)
            {
                // If any box fails to parse, for example because it is empty, the error is logged
                // and Calibrationtool is not run, but the fields assigned before the failing box
                // keep their new values.
                Log.SaveError(ex);
                return;
            }
            tool.Calibrationtool();
        }
    }
}
