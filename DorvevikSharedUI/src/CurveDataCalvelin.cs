/*
 * Holds one serializable point that pairs an RPM value with a temperature value. Both values are
 * set in the constructor and exposed as plain data members.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
    /// <summary>
    /// Serialized under the contract name CurveData, and IsReference lets a shared instance be
    /// written once and then referenced.
    /// </summary>
    [DataContract(Name = "CurveData", IsReference = true)]
    public class CurveDataCalvelin
    {
        private double mRPMValue;
        private double mTempValue;

        public CurveDataCalvelin( double rpmValue, double tempValue )
        {
            RPMValue = rpmValue;
            TempValue = tempValue;
        }

        [DataMember]
        public double RPMValue
        {
            get { return mRPMValue; }
            set { mRPMValue = value; }
        }

        [DataMember]
        public double TempValue
        {
            get { return mTempValue; }
            set { mTempValue = value; }
        }

    }
}
