/*
 * Serializable point of a fan curve that pairs an RPM value with a temperature; IsReference lets
 * one instance be shared within a serialized graph. UpdateCurve builds and edits lists of these.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
  [DataContract(Name = "CurveData", IsReference = true)]
  public class CurveData
  {
    private double mRPMValue;
    private double mTempValue;

    public CurveData(double rpmValue, double tempValue)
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
