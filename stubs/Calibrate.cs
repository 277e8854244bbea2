// Stand-in for HALCON's calibration operators (HalconDotNet.HOperatorSet).
using System;

namespace HalconDotNet
{
    public static partial class HOperatorSet
    {
        public static void GenCaltab(HTuple xNum, HTuple yNum, HTuple markDist, HTuple diameterRatio, HTuple calPlateDescr, HTuple calPlatePSFile) => throw new NotImplementedException();
        public static void CreateCalibData(HTuple calibSetup, HTuple numCameras, HTuple numCalibObjects, out HTuple calibDataID) => throw new NotImplementedException();
        public static void SetCalibDataCamParam(HTuple calibDataID, HTuple cameraIdx, HTuple cameraType, HTuple cameraParam) => throw new NotImplementedException();
        public static void SetCalibDataCalibObject(HTuple calibDataID, HTuple calibObjIdx, HTuple calibObjDescr) => throw new NotImplementedException();
        public static void FindCalibObject(HObject image, HTuple calibDataID, HTuple cameraIdx, HTuple calibObjIdx, HTuple calibObjPoseIdx, HTuple genParamName, HTuple genParamValue) => throw new NotImplementedException();
        public static void GetCalibDataObservPoints(HTuple calibDataID, HTuple cameraIdx, HTuple calibObjIdx, HTuple calibObjPoseIdx, out HTuple row, out HTuple column, out HTuple index, out HTuple pose) => throw new NotImplementedException();
        public static void GetCalibDataObservContours(out HObject contours, HTuple calibDataID, HTuple contourName, HTuple cameraIdx, HTuple calibObjIdx, HTuple calibObjPoseIdx) => throw new NotImplementedException();
        public static void GenCrossContourXld(out HObject cross, HTuple row, HTuple column, HTuple size, HTuple angle) => throw new NotImplementedException();
        public static void CalibrateCameras(HTuple calibDataID, out HTuple error) => throw new NotImplementedException();
        public static void GetCalibData(HTuple calibDataID, HTuple itemType, HTuple itemIdx, HTuple dataName, out HTuple dataValue) => throw new NotImplementedException();
        public static void ClearCalibData(HTuple calibDataID) => throw new NotImplementedException();
        public static void ChangeRadialDistortionCamPar(HTuple mode, HTuple camParamIn, HTuple kappaOut, out HTuple camParamOut) => throw new NotImplementedException();
        public static void GenRadialDistortionMap(out HObject map, HTuple camParamIn, HTuple camParamOut, HTuple mapType) => throw new NotImplementedException();
        public static void MapImage(HObject image, HObject map, out HObject imageMapped) => throw new NotImplementedException();
    }
}
