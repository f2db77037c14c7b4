using System.Runtime.Serialization;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary> Contains the four values representing a rectangular selection on the tile layer.</summary>
    [DataContract(IsReference = true)]
    public class TileLayerSelection
    {
        #region -------------------- Properties

        /// <summary> Gets or sets the left value.</summary>
        /// <value> The left value.</value>
        [DataMember]
        public float Left { get; set; }
        /// <summary> Gets or sets the right value.</summary>
        /// <value> The right value.</value>
        [DataMember]
        public float Right { get; set; }
        /// <summary> Gets or sets the top value.</summary>
        /// <value> The top value.</value>
        [DataMember]
        public float Top { get; set; }
        /// <summary> Gets or sets the bottom value.</summary>
        /// <value> The bottom value.</value>
        [DataMember]
        public float Bottom { get; set; }

        /// <summary>
        /// Integer tile bounds are serialized next to the float edges. Nothing here keeps the two
        /// consistent.
        /// </summary>
        [DataMember]
        public int MinRow { get; set; }
        [DataMember]
        public int MaxRow { get; set; }
        [DataMember]
        public int MinColumn { get; set; }
        [DataMember]
        public int MaxColumn { get; set; }

        /// <summary>
        /// The selection is empty while any edge is NaN. A new instance starts with all four edges
        /// NaN, so it is empty.
        /// </summary>
        public bool IsEmpty { get { return float.IsNaN(Left) || float.IsNaN(Right) || float.IsNaN(Top) || float.IsNaN(Bottom); } }

        #endregion

        #region -------------------- Constructor

        /// <summary> Initializes a new instance of the <see cref="TileLayerSelection"/> class.</summary>
        public TileLayerSelection()
        {
            // The tile bounds start at 0 even though the selection is empty.
            MinRow = MaxRow = MinColumn = MaxColumn = 0;
            Left = Right = Top = Bottom = float.NaN;
        }

        #endregion
    }
}
