/*
 * Calibrates one area-scan camera with HALCON from a folder of calibration-plate images, then
 * works as a pipeline tool that removes lens distortion from each incoming image.
 * LoadImageFromDirectory fills D_images and the result grid. Calibrationtool writes a plate
 * description from the plate fields, looks for the plate in each image, calibrates, and stores the
 * outcome in camPar, camPose and the result fields. ExeModule fetches the linked image through
 * GETIMAGE, checks its size against the calibrated size, builds and caches a distortion map, and
 * publishes the corrected image. LoadFrom copies the stored values back into the shared
 * UI_Calibrationl form.
 */
using HalconDotNet;
using Kintai.ProductVision;
using Kintai.VisionCore;
using Ookii.Dialogs.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Format = Kintai.VisionCore.Format;

namespace ZenviNo
{
    /// <summary>
    /// A serializable pipeline tool. The plate settings, the calibration results, camPar and
    /// camPose are kept with it. The loaded images, the current input image and the distortion map
    /// are marked NonSerialized. A formatter does not run field initializers, so after loading from
    /// storage those fields start as null.
    /// </summary>
    [Serializable]
    [Category("模块列表")]
    [DisplayName("标定板标定")]

    public class Calibration : ToolBase
    {

        /// <summary>
        /// Name of the upstream output this tool reads its image from. It is passed to
        /// GeOutPutParamByName in GETIMAGE.
        /// </summary>
        internal string Linkstring = string.Empty;
        internal double thinkness = 1;
        /// <summary>
        /// Sensor cell size in micrometres. Calibrationtool divides it by 1,000,000 for HALCON, so
        /// 2.2 becomes 2.2e-6 m.
        /// </summary>
        internal double pixelW = 2.2;
        internal double pixelH = 2.2;
        /// <summary>
        /// Focal length in millimetres. Calibrationtool divides it by 1000, so 25 becomes 0.025 m
        /// as the starting value for calibration.
        /// </summary>
        internal double f = 25;
        /// <summary>
        /// XNum, YNum, span and radiusDistanceRaute describe the generated plate. span is in
        /// millimetres and is divided by 1000 before GenCaltab, so 3.75 becomes 0.00375 m.
        /// radiusDistanceRaute is passed to GenCaltab unchanged.
        /// </summary>
        internal int XNum = 7;
        internal int YNum = 7;
        internal double span = 3.75;
        internal double radiusDistanceRaute = 0.5;
        internal bool multPhoto = false;
        /// <summary>
        /// Error returned by CalibrateCameras. Calibrationtool compares it with 1 to choose the
        /// result message. It stays null until a calibration runs, which is why LoadFrom shows an
        /// empty string in that case.
        /// </summary>
        private HTuple error;
        /// <summary>
        /// Values unpacked from camPar and camPose by Calibrationtool. Pixel size and focus are in
        /// metres, and the pose translation is scaled to millimetres.
        /// </summary>
        internal double resultPixelW = 0;
        internal double resultPixelH = 0;
        internal double resultF = 0;
        internal double resultKappa = 0;
        internal double resultCx = 0;
        internal double resultCy = 0;
        internal double resultImageH = 0;
        internal double resultImageW = 0;
        internal double resultX = 0;
        internal double resultY = 0;
        internal double resultZ = 0;
        internal double resultXr = 0;
        internal double resultYr = 0;
        internal double resultZr = 0;
        /// <summary>
        /// Full nine-value camera parameter tuple. ExeModule only undistorts when it holds exactly
        /// nine values.
        /// </summary>
        internal HTuple camPar;
        internal HTuple camPose;

        internal HTuple tolerance = 1;
        internal HTuple alpha = 1;
        /// <summary>
        /// Parameter names for FindCalibObject. The values tuple on the next line starts empty and
        /// is filled at indices 0 to 2 in the same order before each search.
        /// </summary>
        HTuple hv_TmpCtrl_FindCalObjParNames = new HTuple(new string[] { "gap_tolerance", "alpha", "skip_find_caltab" });
        HTuple hv_TmpCtrl_FindCalObjParValues = new HTuple();


        [NonSerialized]
        internal HImage h_image;
        [NonSerialized]
        internal Dictionary<string, HObject> D_images = new Dictionary<string, HObject>();
        [NonSerialized]
        private HTuple camparout = new HTuple();
        [NonSerialized]
        private HObject map = new HObject();
        [NonSerialized]
        internal HImageEX outputHImageEX = new HImageEX();
        /// <summary>
        /// Links the new tool to the image of the job currently selected in the job tree and shows
        /// that image. Any failure, for example when no node is selected, is only logged.
        /// </summary>
        public Calibration()
        {
            try
            {
                Linkstring = Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).GetoneImage();
                UI_Calibrationl.Instance.linkControls1.Text = Linkstring;
                GETIMAGE();
            }
            catch (System.Exception ex)
            {
                Log.SaveError(ex);
            }

        }

        /// <summary>
        /// Fills the form from stored fields, reversing the unit scaling. Pixel size is multiplied
        /// by 1,000,000 to give micrometres: 2.2e-6 shows as 2.2. Focus is multiplied by 1000 to
        /// give millimetres.
        /// </summary>
        internal void LoadFrom()
        {
            UI_Calibrationl.Instance.cTextBox15.TextStr = Math.Round(resultPixelW * 1000000, 4).ToString();
            UI_Calibrationl.Instance.cTextBox19.TextStr = Math.Round(resultPixelH * 1000000, 5).ToString();
            UI_Calibrationl.Instance.cTextBox14.TextStr = Math.Round(resultF * 1000, 5).ToString();
            UI_Calibrationl.Instance.cTextBox18.TextStr = resultKappa.ToString();
            UI_Calibrationl.Instance.cTextBox13.TextStr = resultCx.ToString();
            UI_Calibrationl.Instance.cTextBox17.TextStr = resultCy.ToString();
            UI_Calibrationl.Instance.cTextBox12.TextStr = resultImageW.ToString();
            UI_Calibrationl.Instance.cTextBox16.TextStr = resultImageH.ToString();
            UI_Calibrationl.Instance.cTextBox11.TextStr = Math.Round(resultX, 5).ToString();
            UI_Calibrationl.Instance.cTextBox10.TextStr = Math.Round(resultY, 5).ToString();
            UI_Calibrationl.Instance.cTextBox9.TextStr = Math.Round(resultZ, 5).ToString();
            UI_Calibrationl.Instance.cTextBox22.TextStr = Math.Round(resultXr, 5).ToString();
            UI_Calibrationl.Instance.cTextBox21.TextStr = Math.Round(resultYr, 5).ToString();
            UI_Calibrationl.Instance.cTextBox20.TextStr = Math.Round(resultZr, 5).ToString();

            UI_Calibrationl.Instance.cTextBox8.TextStr = XNum.ToString();
            UI_Calibrationl.Instance.cTextBox7.TextStr = YNum.ToString();
            UI_Calibrationl.Instance.cTextBox6.TextStr = span.ToString();
            UI_Calibrationl.Instance.cTextBox5.TextStr = radiusDistanceRaute.ToString();
            UI_Calibrationl.Instance.cTextBox4.TextStr=pixelW.ToString();   
            UI_Calibrationl.Instance.cTextBox3.TextStr=pixelH.ToString();   
            UI_Calibrationl.Instance.cTextBox2.TextStr=f.ToString();
            UI_Calibrationl.Instance.cTextBox23.TextStr = error?.ToString() ?? string.Empty;
            UI_Calibrationl.Instance.cTextBox24.TextStr = tolerance.ToString();
            UI_Calibrationl.Instance.cTextBox25.TextStr = alpha.ToString();
        }

        /// <summary>
        /// Loads the linked image into h_image. It sets h_image to null first, so if the form does
        /// not exist or the lookup throws, h_image stays null, and ExeModule treats that as no
        /// input.
        /// </summary>
        public void GETIMAGE()
        {
            try
            {
                h_image = null;
                Cthread thread = GetJoeName();
                if (UI_Calibrationl.Instance == null) return;
                DataType inputType = UI_Calibrationl.Instance.linkControls1.DataType;
                h_image = (HImage)thread.GeOutPutParamByName(Linkstring, inputType);
                // The image is drawn only when the form is open and this tool's job is the job
                // selected in the tree, so a tool from another job does not replace the display.
                if (UI_Calibrationl.Instance.Visible)
                {
                    if (thread.jobName == Cthread.FindJobByName(UI_Tool.M_instance.jobView.SelectedNode.Text).jobName)
                    {
                        UI_Calibrationl.Instance.hWindow_Final1.HobjectToHimage(h_image);
                    }
                }



            }
            catch (Exception)
            {
                UI_Out.M_instance.Output("获取图像失败", Color.Red);
            }
        }


        /// <summary>
        /// Runs the full calibration over D_images and writes the results to fields and the form.
        /// Any exception after plate generation marks the result as failed and is logged, leaving
        /// the previous result fields unchanged.
        /// </summary>
        internal void Calibrationtool()
        {
            try
            {
                if (UI_Calibrationl.Instance.Visible) UI_Calibrationl.Instance.progressDialog1.Show();
                try
                {
                    // Writes caltab.descr and caltab.ps next to the executable. If this fails, the
                    // error is only logged, and the descriptor file already on disk, if any, is
                    // used next.
                    HOperatorSet.GenCaltab(XNum, YNum, span / 1000, radiusDistanceRaute, Application.StartupPath + "\\" + "caltab.descr",
                                         Application.StartupPath + "\\" + "caltab.ps");
                }
                catch (Exception ex)
                {
                    Log.SaveError(ex);

                }
                // The image size is taken from the first loaded image. An empty D_images throws
                // here, and the outer catch reports the failure.
                HOperatorSet.GetImageSize(D_images[D_images.Keys.ToArray()[0]], out HTuple width, out HTuple height);
                // 给定相机的初始内部参数
                HTuple cameraParam = new HTuple("area_scan_division", f / 1000,
                    0, pixelW / 1000000, pixelH / 1000000, width / 2, height / 2, width, height);

                HTuple calibDataID;
                // Pose index of the first image in which the plate was found. It stays -1 if no
                // image succeeds.
                int poseIndex = -1;
                HOperatorSet.CreateCalibData("calibration_object", 1, 1, out calibDataID);
                HOperatorSet.SetCalibDataCamParam(calibDataID, 0, new HTuple(), cameraParam);
                HOperatorSet.SetCalibDataCalibObject(calibDataID, 0,
                    Application.StartupPath + "\\" + "caltab.descr");
                foreach (var piece in D_images)
                {
                    UI_Calibrationl.Instance.hWindow_Final1.HobjectToHimage(piece.Value);
                    try
                    {
                        // FindCalibObject is given the grid's row index (key minus one) as its
                        // pose index, so each image occupies its own pose slot. A failure only
                        // marks that row with X and moves on to the next image.
                        hv_TmpCtrl_FindCalObjParValues[0] = tolerance;
                        hv_TmpCtrl_FindCalObjParValues[1] = alpha;
                        hv_TmpCtrl_FindCalObjParValues[2] = "false";
                        HOperatorSet.FindCalibObject(piece.Value, calibDataID, 0, 0, Convert.ToInt16(piece.Key) - 1, hv_TmpCtrl_FindCalObjParNames, hv_TmpCtrl_FindCalObjParValues);
                        UI_Calibrationl.Instance.dataGridView1.Rows[Convert.ToInt16(piece.Key) - 1].Cells[2].Value = "  √";
                        if (poseIndex < 0) poseIndex = Convert.ToInt16(piece.Key) - 1;
                        HTuple Rows, Columns, Index0, Index1;
                        HOperatorSet.GetCalibDataObservPoints(calibDataID, 0, 0,
                            Convert.ToInt16(piece.Key) - 1, out Rows, out Columns, out Index0, out Index1);
                        HObject contours;
                        HOperatorSet.GetCalibDataObservContours(out contours, calibDataID, "caltab", 0, 0, Convert.ToInt16(piece.Key) - 1);
                        HObject ho_Cross;
                        HOperatorSet.GenCrossContourXld(out ho_Cross, Rows, Columns, 6, 0.785398);
                        UI_Calibrationl.Instance.hWindow_Final1.DispObj(contours, "green");
                        UI_Calibrationl.Instance.hWindow_Final1.DispObj(ho_Cross, "yellow");
                        // Pauses 100 ms so each image's detected contours and marks stay visible
                        // briefly before the next image is drawn.
                        System.Threading.Thread.Sleep(100);
                    }
                    catch
                    {
                        UI_Calibrationl.Instance.dataGridView1.Rows[Convert.ToInt16(piece.Key) - 1].Cells[2].Value = "  X";
                        continue;
                    }

                }

                HOperatorSet.CalibrateCameras(calibDataID, out error);
                // The returned error is the RMS back-projection error in pixels. Values above 1
                // are reported as a doubtful calibration, but the results are still stored.
                if (error > 1)
                {
                    UI_Calibrationl.Instance.result.ForeColor = Color.Red;
                    UI_Calibrationl.Instance.result.Text = "标定误差大于1，结果偏差较大，请核实标定过程";
                }
                else
                {
                    UI_Calibrationl.Instance.result.ForeColor = Color.Green;
                    UI_Calibrationl.Instance.result.Text = "标定结果：标定成功";
                }
                HOperatorSet.GetCalibData(calibDataID, "camera", 0, "params", out camPar);
                // The plate pose is read for the first loaded image in which the plate was found.
                HOperatorSet.GetCalibData(calibDataID, "calib_obj_pose", new int[] { 0, poseIndex }, "pose", out camPose);
                // The handle is released only after the parameters and pose have been copied out.
                HOperatorSet.ClearCalibData(calibDataID);
                map = null;

                // Reads camPar by position: 1 focus, 2 kappa, 3 and 4 cell width and height, 5 and
                // 6 principal point, 7 and 8 image size. Index 7 goes to resultImageH and index 8
                // to resultImageW.
                resultPixelH = (double)camPar[4];
                resultPixelW = (double)camPar[3];
                resultF = (double)camPar[1];
                resultKappa = (double)camPar[2];
                resultCx = (double)camPar[5];
                resultCy = (double)camPar[6];
                resultImageH = (double)camPar[7];
                resultImageW = (double)camPar[8];

                UI_Calibrationl.Instance.cTextBox15.TextStr = Math.Round(resultPixelW * 1000000, 4).ToString();
                UI_Calibrationl.Instance.cTextBox19.TextStr = Math.Round(resultPixelH * 1000000, 5).ToString();
                UI_Calibrationl.Instance.cTextBox14.TextStr = Math.Round(resultF * 1000, 5).ToString();
                UI_Calibrationl.Instance.cTextBox18.TextStr = resultKappa.ToString();
                UI_Calibrationl.Instance.cTextBox13.TextStr = resultCx.ToString();
                UI_Calibrationl.Instance.cTextBox17.TextStr = resultCy.ToString();
                UI_Calibrationl.Instance.cTextBox12.TextStr = resultImageW.ToString();
                UI_Calibrationl.Instance.cTextBox16.TextStr = resultImageH.ToString();
                UI_Calibrationl.Instance.cTextBox23.TextStr = error.ToString();



                // The pose translation is in metres and is scaled to millimetres. The three
                // rotation values are copied unchanged.
                resultX = camPose[0].D * 1000;
                resultY = camPose[1].D * 1000;
                resultZ = camPose[2].D * 1000;
                resultXr = camPose[3];
                resultYr = camPose[4];
                resultZr = camPose[5];
                UI_Calibrationl.Instance.cTextBox11.TextStr = Math.Round(resultX, 5).ToString();
                UI_Calibrationl.Instance.cTextBox10.TextStr = Math.Round(resultY, 5).ToString();
                UI_Calibrationl.Instance.cTextBox9.TextStr = Math.Round(resultZ, 5).ToString();
                UI_Calibrationl.Instance.cTextBox22.TextStr = Math.Round(resultXr, 5).ToString();
                UI_Calibrationl.Instance.cTextBox21.TextStr = Math.Round(resultYr, 5).ToString();
                UI_Calibrationl.Instance.cTextBox20.TextStr = Math.Round(resultZr, 5).ToString();
            }
            catch (Exception ex)
            {
                UI_Calibrationl.Instance.result.ForeColor = Color.Red;
                UI_Calibrationl.Instance.result.Text = "标定结果：标定失败";
                Log.SaveError(ex);
            }






        }

        //获取图片路径
        internal void LoadImageFromDirectory()
        {
            try
            {
                VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
                dialog.SelectedPath = Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
                dialog.Description = "请选择图像文件夹路径";
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    if (UI_Calibrationl.Instance.Visible) UI_Calibrationl.Instance.progressDialog2.Show();
                    if (D_images == null)
                        D_images = new Dictionary<string, HObject>();
                    else
                        D_images.Clear();
                    UI_Calibrationl.Instance.dataGridView1.Rows.Clear();

                    List<string> filepaths = new List<string>();
                    string[] files = Directory.GetFiles(dialog.SelectedPath);
                    for (int i = 0; i < files.Length; i++)
                    {
                        FileInfo file = new FileInfo(files[i]);
                        if (file.Extension == ".jpg" || file.Extension == ".bmp" || file.Extension == ".png"
                            || file.Extension == ".tif" || file.Extension == ".JPG" || file.Extension == ".BMP" || file.Extension == ".PNG" || file.Extension == ".TIF")
                        {

                            filepaths.Add(files[i]);
                            int index = UI_Calibrationl.Instance.dataGridView1.Rows.Add();
                            // Column 0 shows the file's position in the full directory listing,
                            // which can differ from the image key when non-image files come first.
                            UI_Calibrationl.Instance.dataGridView1.Rows[index].Cells[0].Value = i + 1;
                            UI_Calibrationl.Instance.dataGridView1.Rows[index].Cells[1].Value = file.Name;
                        }

                    }
                    if (filepaths.Count > 0)
                    {
                        for (int i = 0; i < filepaths.Count; i++)
                        {

                            HImage image = new HImage();
                            try
                            {
                                image.ReadImage(filepaths[i]);
                                HTuple channels = image.CountChannels();
                                // Three-channel images are converted to grey, and any other
                                // channel count is kept as read.
                                if ((int)channels == 3) image = image.Rgb1ToGray();

                            }
                            catch
                            {
                                // Loading stops at the first file that cannot be read. Images
                                // added before it stay in D_images, and later grid rows have no
                                // image behind them.
                                return;
                            }
                            D_images.Add((i + 1).ToString(), image);
                        }
                        // The first loaded image is shown.
                        UI_Calibrationl.Instance.hWindow_Final1.HobjectToHimage(D_images[D_images.Keys.ToArray()[0]]);
                    }


                }
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);

            }
        }

        //点击显示图片
        internal void ClickResultDgv(DataGridViewCellEventArgs e)
        {
            try
            {
                if (e.RowIndex == -1)
                {
                    return;
                }

                // Maps the clicked row to the image at the same position in the key array. A row
                // without an image throws, and the exception is only logged.
                UI_Calibrationl.Instance.hWindow_Final1.HobjectToHimage(D_images[D_images.Keys.ToArray()[e.RowIndex]]);
            }
            catch (Exception ex)
            {
                Log.SaveError(ex);
            }
        }

        /// <summary>
        /// Pipeline step that undistorts the linked image. If no calibration with a nine-value
        /// camPar exists, it still reports success but publishes no image.
        /// </summary>
        public override bool ExeModule()
        {
            try
            {
                GETIMAGE();
                if (h_image == null)
                {
                    UI_Out.M_instance.Output("无图像输入", Color.Red);
                    return false;
                }
                HTuple height, width;
                // A null, uninitialized or unreadable image ends the step with false, without
                // setting the run-state output.
                if (h_image != null && h_image.IsInitialized())
                {
                    try
                    {
                        h_image.GetImageSize(out height, out width);
                    }
                    catch
                    {
                        UI_Out.M_instance.OutputMsg("输入图像异常", Color.Red);
                        return false;
                    }

                }
                else
                {
                    UI_Out.M_instance.OutputMsg("输入图像异常", Color.Red);
                    return false;
                }
                // The image read back from HALCON must match the calibrated camPar image size,
                // otherwise the map does not fit. The test compares the height with resultImageH
                // and the width with resultImageW, which follows the same index order as
                // Calibrationtool.
                if ((double)height != resultImageH || (double)width != resultImageW)
                {
                    UI_Out.M_instance.Output("图像大小不一致，无法标定映射", Color.Red);
                    AddOutPutParam("模块运行状态", DataType.Bool.ToString(), false);
                    return false;
                }
                if (camPar != null && camPar.Length == 9)
                {
                    // The map depends only on camPar, so it is built once and reused for every
                    // image. Changing kappa to 0 with "adaptive" produces distortion-free target
                    // parameters, and the map converts from the calibrated camera to those
                    // parameters.
                    if (map == null || !map.IsInitialized())
                    {
                        HOperatorSet.ChangeRadialDistortionCamPar("adaptive", camPar, 0, out camparout);
                        HOperatorSet.GenRadialDistortionMap(out map, camPar, camparout, "bilinear");
                    }
                    HObject correctedImage;
                    HOperatorSet.MapImage(h_image, map, out correctedImage);
                    outputHImageEX = HImageEX.Instance(correctedImage);

                    HTuple type; HOperatorSet.GetImageType(correctedImage, out type);
                    // Any non-byte result, for example a real or uint2 image, is labelled Int16.
                    // Only byte images are labelled Byte.
                    if ((string)type != "byte")
                    {
                        outputHImageEX.Format = Format.Int16;
                    }
                    else
                    {
                        outputHImageEX.Format = Format.Byte;
                    }
                    AddOutPutParam("图像", DataType.Image.ToString(), outputHImageEX);
                    if (UI_Calibrationl.Instance.Visible) UI_Calibrationl.Instance.hWindow_Final1.HobjectToHimage(outputHImageEX);

                }

                AddOutPutParam("模块运行状态", DataType.Bool.ToString(), true);
                return true;
            }
            catch (Exception ex)
            {
                // Any exception during mapping or publishing reports the run state as false and
                // logs the error.
                AddOutPutParam("模块运行状态", DataType.Bool.ToString(), false);

                Log.SaveError(ex);
                return false;
            }




        }


    }



}
