// Stand-in for the holder services of Maps.Plugins.Interfaces.Services: the current holder acquisition, the open project, and a holder-definition manager that keeps local calibrations and offsets in files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media;
using Maps.Common.Various;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>A holder acquisition run by a plugin.</summary>
    public class HolderAcquisition
    {
        public HolderAcquisition(Guid pluginGuid)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }
    }

    public interface IHolderService
    {
        /// <summary>The holder acquisition in use, or null when there is none.</summary>
        HolderAcquisition CurrentHolderAcquisition { get; }
    }

    /// <summary>The host sets the current holder acquisition.</summary>
    public class HolderService : IHolderService
    {
        public HolderAcquisition CurrentHolderAcquisition { get; set; }
    }

    public interface IApplicationService
    {
        IProject CurrentProject { get; }
    }

    /// <summary>The host sets the open project.</summary>
    public class ApplicationService : IApplicationService
    {
        public IProject CurrentProject { get; set; }
    }

    public interface IHolderManagerService
    {
        IHolderDefinitonManager GetHolderDefinitionManager();
    }

    public class HolderManagerService : IHolderManagerService
    {
        private readonly IHolderDefinitonManager holderDefinitionManager;

        public HolderManagerService(IHolderDefinitonManager holderDefinitionManager)
        {
            this.holderDefinitionManager = holderDefinitionManager;
        }

        public IHolderDefinitonManager GetHolderDefinitionManager()
        {
            return holderDefinitionManager;
        }
    }

    public interface IHolderDefinitonManager
    {
        /// <summary>The plugin's definition of the holder, or null when the plugin does not support it.</summary>
        IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holder, Guid pluginGuid);

        /// <summary>The saved local calibration of the holder, or null when there is none.</summary>
        IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holder);

        void SavePluginLocalCalibration(IHolderInfo holder, IHolderDefinition localCalibration);

        void DeletePluginLocalCalibration(IHolderInfo holder);

        /// <summary>The saved local offset (holder to stage transform) of the holder, or null when there is none.</summary>
        Matrix? LoadLocalOffset(IHolderInfo holder);

        void SaveLocalOffset(IHolderInfo holder, Matrix localOffset);

        void DeleteLocalOffset(IHolderInfo holder);
    }

    /// <summary>
    /// Hands out the holder definitions that the host registered for each plugin, and keeps the local calibration
    /// and the local offset of each holder, for the plugin of the current holder acquisition, in files under a
    /// folder: folder/holder guid/plugin guid/calibration.xml (with calibration.types, the types of the fiducial
    /// parameters in it) and offset.xml. Without a current holder acquisition there is nothing to load, and saving fails.
    /// </summary>
    public class HolderDefinitionManager : IHolderDefinitonManager
    {
        private const string CalibrationFileName = "calibration.xml";
        private const string CalibrationTypesFileName = "calibration.types";
        private const string OffsetFileName = "offset.xml";

        private readonly Dictionary<Tuple<Guid, Guid>, IHolderDefinition> pluginHolderDefinitions = new Dictionary<Tuple<Guid, Guid>, IHolderDefinition>();
        private readonly string folder;
        private readonly IHolderService holderService;

        public HolderDefinitionManager(string folder, IHolderService holderService)
        {
            this.folder = folder;
            this.holderService = holderService;
        }

        /// <summary>Makes <paramref name="definition"/> the definition that plugin <paramref name="pluginGuid"/> gives for holder <paramref name="holderGuid"/>.</summary>
        public void RegisterPluginHolderDefinition(Guid pluginGuid, Guid holderGuid, IHolderDefinition definition)
        {
            pluginHolderDefinitions[Tuple.Create(pluginGuid, holderGuid)] = definition;
        }

        /// <summary>The registered definition; the same for every project (<paramref name="projectPath"/>).</summary>
        public IHolderDefinition LoadPluginHolderDefinition(string projectPath, IHolderInfo holder, Guid pluginGuid)
        {
            IHolderDefinition definition;
            return pluginHolderDefinitions.TryGetValue(Tuple.Create(pluginGuid, holder.HolderGuid), out definition) ? definition : null;
        }

        public IHolderDefinition LoadPluginLocalCalibration(IHolderInfo holder)
        {
            var holderFolder = GetHolderFolder(holder);
            if (holderFolder == null || !File.Exists(Path.Combine(holderFolder, CalibrationFileName)))
                return null;

            var parameterTypes = File.ReadAllLines(Path.Combine(holderFolder, CalibrationTypesFileName)).Select(name => Type.GetType(name, true));
            using (var stream = File.OpenRead(Path.Combine(holderFolder, CalibrationFileName)))
            {
                return (HolderDefinitionData)new DataContractSerializer(typeof(HolderDefinitionData), parameterTypes).ReadObject(stream);
            }
        }

        /// <summary>Saves a copy of <paramref name="localCalibration"/>; its fiducial parameters must be DataContract serializable.</summary>
        public void SavePluginLocalCalibration(IHolderInfo holder, IHolderDefinition localCalibration)
        {
            var holderFolder = CreateHolderFolder(holder);
            var data = new HolderDefinitionData(localCalibration.HolderOffset, localCalibration.FiducialDefinitions.ToDictionary(
                entry => entry.Key, entry => (IFiducialDefition)CopyFiducialDefinition(entry.Value)));
            var parameterTypes = data.FiducialDefinitions.Values.Where(fiducial => fiducial.FiducialParameters != null)
                .Select(fiducial => fiducial.FiducialParameters.GetType()).Distinct().ToList();

            File.WriteAllLines(Path.Combine(holderFolder, CalibrationTypesFileName), parameterTypes.Select(type => type.AssemblyQualifiedName));
            using (var stream = File.Create(Path.Combine(holderFolder, CalibrationFileName)))
            {
                new DataContractSerializer(typeof(HolderDefinitionData), parameterTypes).WriteObject(stream, data);
            }
        }

        public void DeletePluginLocalCalibration(IHolderInfo holder)
        {
            DeleteFiles(holder, CalibrationFileName, CalibrationTypesFileName);
        }

        public Matrix? LoadLocalOffset(IHolderInfo holder)
        {
            var holderFolder = GetHolderFolder(holder);
            if (holderFolder == null || !File.Exists(Path.Combine(holderFolder, OffsetFileName)))
                return null;

            using (var stream = File.OpenRead(Path.Combine(holderFolder, OffsetFileName)))
            {
                return (SerializableMatrix)new DataContractSerializer(typeof(SerializableMatrix)).ReadObject(stream);
            }
        }

        public void SaveLocalOffset(IHolderInfo holder, Matrix localOffset)
        {
            var holderFolder = CreateHolderFolder(holder);
            using (var stream = File.Create(Path.Combine(holderFolder, OffsetFileName)))
            {
                new DataContractSerializer(typeof(SerializableMatrix)).WriteObject(stream, (SerializableMatrix)localOffset);
            }
        }

        public void DeleteLocalOffset(IHolderInfo holder)
        {
            DeleteFiles(holder, OffsetFileName);
        }

        private static FiducialDefinitionData CopyFiducialDefinition(IFiducialDefition fiducial)
        {
            var referenceImage = fiducial.ReferenceImage == null ? null
                : new FiducialReferenceImageData(fiducial.ReferenceImage.Rotation, fiducial.ReferenceImage.LocationOffset, fiducial.ReferenceImage.FilePath);
            var guidanceImage = fiducial.GuidanceImage == null ? null
                : new FiducialGuidanceImageData(fiducial.GuidanceImage.LocationOffset, fiducial.GuidanceImage.FilePath);
            return new FiducialDefinitionData(fiducial.Name, fiducial.FiducialParameters, fiducial.RequiredStageAngle,
                referenceImage, guidanceImage, fiducial.PromptForUser);
        }

        /// <summary>The folder of the holder for the current plugin, or null when no holder acquisition is current.</summary>
        private string GetHolderFolder(IHolderInfo holder)
        {
            var pluginGuid = holderService.CurrentHolderAcquisition?.PluginGuid;
            return pluginGuid == null ? null : Path.Combine(folder, holder.HolderGuid.ToString(), pluginGuid.Value.ToString());
        }

        private string CreateHolderFolder(IHolderInfo holder)
        {
            var holderFolder = GetHolderFolder(holder);
            if (holderFolder == null)
                throw new InvalidOperationException("No holder acquisition is current, so there is no plugin to save the holder's data for.");
            Directory.CreateDirectory(holderFolder);
            return holderFolder;
        }

        private void DeleteFiles(IHolderInfo holder, params string[] fileNames)
        {
            var holderFolder = GetHolderFolder(holder);
            if (holderFolder == null)
                return;
            foreach (var fileName in fileNames)
            {
                if (File.Exists(Path.Combine(holderFolder, fileName)))
                    File.Delete(Path.Combine(holderFolder, fileName));
            }
        }
    }
}
