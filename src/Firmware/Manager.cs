using System;
using System.Collections.Generic;
using System.IO;

using DeviceFirmwareUpdaterPC.Utilities;

namespace DeviceFirmwareUpdaterPC.Firmware
{
    /// <summary>
    /// This class defines a singleton instance for the multiple instances of ManagerProperties class.
    /// This class also manage the lifetime of each ManagerProperties instance.
    /// </summary>
    public sealed class Manager
    {
        #region Class Members

        /// <summary>
        /// List of device types
        /// </summary>
        private static readonly List<DeviceType> s_deviceTypes = new List<DeviceType>();

        /// <summary>
        /// List of SDI12 ATSAML models
        /// </summary>
        private static readonly List<ModelType> s_sdiModels = new List<ModelType>();

        /// <summary>
        /// List of GOES models
        /// </summary>
        private static readonly List<ModelType> s_goesModels = new List<ModelType>();

        /// <summary>
        /// List of UBICOM models
        /// </summary>
        private static readonly List<ModelType> s_ubicomModels = new List<ModelType>();

        /// <summary>
        /// Dictionary of device IDs to model types
        /// </summary>
        public static readonly Dictionary<string, ModelType> DeviceIdToModelTypeMap = new Dictionary<string, ModelType>();

        /// <summary>
        /// Dictionary of device IDs and device types
        /// </summary>
        public static readonly Dictionary<string, DeviceType> DeviceIdToDeviceTypeMap = new Dictionary<string, DeviceType>();

        /// <summary>
        /// Model types to device IDs
        /// </summary>
        public static readonly Dictionary<ModelType, string> ModelTypeToDeviceIdMap = new Dictionary<ModelType, string>();

        /// <summary>
        /// Device types to model types
        /// </summary>
        public static readonly Dictionary<DeviceType, List<ModelType>> DeviceTypeToModelMap = new Dictionary<DeviceType, List<ModelType>>();

        #endregion

        #region Singletone Pattern

        /// <summary>
        /// The instance is created eagerly when the class is first used, so the null check in
        /// Instance only matters if s_instance is ever reset.
        /// </summary>
        private static Manager s_instance = new Manager();   //Singletone instance
        private static readonly object s_syncLock = new object();

        #endregion

        #region Attributes

        /// <summary>
        /// Returns the singleton instance for Manager class.
        /// </summary>
        public static Manager Instance
        {
            get
            {
                lock (s_syncLock)
                {
                    // All maps are static and filled by the private constructor; a second
                    // construction would throw on the duplicate dictionary keys.
                    return s_instance ?? (s_instance = new Manager());
                }
            }
        }

        #endregion

        #region Constructor and Destructor

        /// <summary>
        /// Class constructor
        /// </summary>
        private Manager()
        {
            //Device types
            s_deviceTypes.Add(DeviceType.GOES);

            //GOES
            s_goesModels.Add(ModelType.G5);
            s_goesModels.Add(ModelType.G6);

            //Device ID to device type map
            DeviceIdToDeviceTypeMap.Add("G5", DeviceType.GOES);
            DeviceIdToDeviceTypeMap.Add("G61", DeviceType.GOES);

            //Device to model map
            DeviceIdToModelTypeMap.Add("G5", ModelType.G5);
            DeviceIdToModelTypeMap.Add("G61", ModelType.G6);

            //Model to device ID map
            ModelTypeToDeviceIdMap.Add(ModelType.G5, "G5");
            ModelTypeToDeviceIdMap.Add(ModelType.G6, "G61");

            //Device type to model identifier map
            DeviceTypeToModelMap.Add(DeviceType.GOES, s_goesModels);
        }


        //Destructor
        /// <summary>
        /// Class destructor, to make sure no binary files remain on the host PC
        /// </summary>
        ~Manager()
        {
            //Remove generated binary files from the Temp folder.
            var arrFiles = Directory.GetFiles(Path.GetTempPath(), "*" + Constants.BINARY_FILE_EXTENSION);

            foreach (var file in arrFiles)
            {
                FileUtils.FileDelete(file);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Return the instance of ManagerProperties corresponding to the given COM port number. If
        /// the ManagerProperties instance is not found, just create a new instance and return it.
        /// </summary>
        /// <param name="comPortNum">Target COM port number</param>
        /// <returns></returns>
        public ManagerProperties GetProperties(int comPortNum)
        {
            lock (s_syncLock)
            {
                // The port number is used directly as an index, so valid values are 0 to 255;
                // anything else throws IndexOutOfRangeException.
                var props = _properties[comPortNum];
                // One instance per port is created on first request and reused after that, under
                // the same lock used for the singleton.
                return props ?? (_properties[comPortNum] = new ManagerProperties());
            }
        }

        private readonly ManagerProperties[] _properties = new ManagerProperties[Constants.MAX_WINDOWS_COMPORTS];

        /// <summary>
        /// Get array of available device types
        /// </summary>
        public static DeviceType[] DeviceTypes
        {
            // Returns a copy, so callers cannot change the internal list.
            get { return s_deviceTypes.ToArray(); }
        }

        /// <summary>
        /// Query device ID string from the given device type.
        /// </summary>
        /// <param name="modelType">Model identifer</param>
        /// <returns>Device ID string, or empty if it cannot be determined</returns>
        public static string GetDeviceIdStr(ModelType modelType)
        {
            if (modelType == ModelType.Undefined)
            {
                return String.Empty;
            }

            if (!ModelTypeToDeviceIdMap.ContainsKey(modelType))
            {
                return String.Empty;
            }

            return ModelTypeToDeviceIdMap[modelType];
        }

        /// <summary>
        /// Returns a list of model identifiers.
        /// </summary>
        /// <param name="deviceType">Device type</param>
        /// <returns></returns>
        public static List<ModelType> GetModels(DeviceType deviceType)
        {
            if (!DeviceTypeToModelMap.ContainsKey(deviceType))
            {
                // Returns null rather than an empty list for unknown types; callers must check for
                // it.
                return null;
            }

            // Returns the shared list itself, so changes made by a caller affect the map.
            return DeviceTypeToModelMap[deviceType];
        }

        #endregion
    }
}
