// Stand-in for Maps.Common.Various.SerializableMatrix: a System.Windows.Media.Matrix that DataContract serialization can save.
using System.Runtime.Serialization;
using System.Windows.Media;

namespace Maps.Common.Various
{
    [DataContract]
    public class SerializableMatrix
    {
        [DataMember]
        private double m11;

        [DataMember]
        private double m12;

        [DataMember]
        private double m21;

        [DataMember]
        private double m22;

        [DataMember]
        private double offsetX;

        [DataMember]
        private double offsetY;

        private SerializableMatrix(Matrix matrix)
        {
            m11 = matrix.M11;
            m12 = matrix.M12;
            m21 = matrix.M21;
            m22 = matrix.M22;
            offsetX = matrix.OffsetX;
            offsetY = matrix.OffsetY;
        }

        public static implicit operator SerializableMatrix(Matrix matrix)
        {
            return new SerializableMatrix(matrix);
        }

        public static implicit operator Matrix(SerializableMatrix matrix)
        {
            return new Matrix(matrix.m11, matrix.m12, matrix.m21, matrix.m22, matrix.offsetX, matrix.offsetY);
        }
    }
}
