/*
 * Draws the outline of a holder as a child layer with no permissions and keeps the holder's
 * transform history. The first history entry combines the fiducial-based initial fit with the
 * holder's current offset, and HolderLayer reads that history and this layer's stage rotation when
 * converting coordinates. Fiducial data comes from the parent holder, and the stage position is
 * reset to zero on creation and after deserialization.
 */
using System.Runtime.Serialization;
using System.Windows.Media;
using System.Windows;
using System.Collections.Generic;
using System.Linq;

using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.HolderManager;
using Rendario.Applications.SAL;
using Rendario.Common.Quantities;
using Rendario.Common.Types;
using Rendario.Types;

using Angle = Rendario.Common.Quantities.Angle;
using Length = Rendario.Common.Quantities.Length;
using Position = Rendario.Applications.SAL.Position;

namespace Rendario.Applications.Perseus.Project
{
    [DataContract(IsReference = true)]
    public class HolderOutlineLayer : VisibleLayerBase
    {
        private const string InitialTransformDescription = "Holder offset";

        /// <summary>
        /// Holder must be assigned before Initialize runs, because Initialize reads offsets and
        /// fiducials from it.
        /// </summary>
        public HolderOutlineLayer(HolderLayer holder, HolderDefinition holderDefinition)
        {
            this.ProjectFileSystemPath = holder.HolderDataDirectory;
            this.HolderDefinition = holderDefinition;
            this.Holder = holder;
            this.DisplayName = "Holder outline";
            this.Permissions = LayerPermission.None;
            this.Initialize();
        }

        [DataMember]
        private HolderDefinition HolderDefinition { get; set; }

        [DataMember]
        public HolderLayer Holder { get; private set; }

        /// <summary>
        /// Reset to zero lengths and zero angles by InitializeInternal; HolderLayer subtracts its
        /// rotation in stage conversions.
        /// </summary>
        public override Position StagePosition { get; set; }

        public List<VectorObject> VectorGraphics
        {
            get
            {
                return this.HolderDefinition.VectorGraphics;
            }
        }

        public void UpdateHolderDefinition(HolderDefinition holderDefinition)
        {
            this.HolderDefinition = holderDefinition;
        }

        /// <summary>
        /// Append makes the fiducial fit apply first and the offset second. The history is cleared
        /// first, so this entry becomes the only one.
        /// </summary>
        public void Initialize()
        {
            Matrix curOffset = this.Holder.GetCurrentOffset();
            Matrix initialTransform = this.Holder.GetInitialTransform();
            initialTransform.Append(curOffset);

            this.TransformHistory.Clear();
            Initialize(initialTransform);
        }

        /// <summary>
        /// Inserts at index 0 without clearing, so any existing history entries follow the new
        /// offset entry.
        /// </summary>
        public void Initialize(Matrix initialOffset)
        {
            this.TransformHistory.Insert(0, new TransformData(initialOffset, InitialTransformDescription));
            InitializeInternal();
        }

        private void InitializeInternal()
        {
            StagePosition = new Position(
                    new Length(0),
                    new Length(0),
                    new Length(0),
                    new Angle(0),
                    new Angle(0));
        }

        protected override void OnDeserialized(StreamingContext context)
        {
            base.OnDeserialized(context);
            InitializeInternal();
        }

        public IEnumerable<PointLength> FiducialLocations()
        {
            foreach (var fiducial in Holder.Fiducials)
                yield return fiducial.Location;
        }
        /// <summary>
        /// Skips fiducials that have no found stage location.
        /// </summary>
        public IEnumerable<PointLength> FiducialTargets(Angle stageAngle)
        {
            foreach (var fiducial in Holder.Fiducials)
            {
                var target = fiducial.GetFoundStageLocation(stageAngle);
                if (target != null)
                    yield return target;
            }
        }

        /// <summary>
        /// Returns the expected position of the first selected fiducial only, or null when none is
        /// selected.
        /// </summary>
        public PointLength GetSelectedExpectedFiducialPosition(Angle stageAngle)
        {
            foreach (var fiducial in Holder.Fiducials)
            {
                if (fiducial.IsSelected)
                    return fiducial.GetExpectedStageLocation(stageAngle);
            }
            return null;
        }

        public override FovRectangle GetVisibleBounds()
        {
            return HolderDefinition.GetBounds();
        }
    }
}
