/*
 * Declares the enums used for device settings: power kinds, pump divider and mode, RPM, sub-device
 * and temperature device kinds. Most of the enums carry data-contract attributes, so
 * DataContractSerializer writes their members by name. Some members also have Description text for
 * display.
 */
using System.Runtime.Serialization;

namespace Dorvevik.Shared.UI
{
	[DataContractAttribute]
	public enum PowerType
	{
		[EnumMember]
		Aux,
		[EnumMember]
		Main,
		[EnumMember]
		OCP,
		[EnumMember]
		Power,
		[EnumMember]
		Null
	}

	[DataContractAttribute]
	public enum PumpDividerType
	{
		/// <summary>
		/// Each value equals its divider number, so a cast yields the divider directly:
		/// (int)PumpDividerType.Four is 4. The values 3 and 5 have no name.
		/// </summary>
		[EnumMember]
		One = 1,

		[EnumMember]
		Two = 2,

		[EnumMember]
		Four = 4,

		[EnumMember]
		Six = 6	
	}

	[DataContractAttribute]
	public enum PumpModeType
	{
		[EnumMember]
		[System.ComponentModel.Description("Quiet Mode")]
		Quiet = 0,

		[EnumMember]
		[System.ComponentModel.Description("Performance Mode")]
		Performance = 1	
	}

	[DataContractAttribute]
	public enum RPMDeviceType
	{
		[EnumMember]
		Fan = 0,

		[EnumMember]
		Pump = 1
	}

	public enum RPMDeviceTypeCalvelin
	{
		/// <summary>
		/// Fan and Pump are 7 and 9 here but 0 and 1 in RPMDeviceType, so a numeric cast between
		/// the two enums changes meaning.
		/// </summary>
		[EnumMember]
		Fan = 7,

		[EnumMember]
		Pump = 9
	}

	[DataContractAttribute]
	public enum SubDeviceType
	{
		[EnumMember]
		Default = 0,
		[EnumMember]
		PSU,
		[EnumMember]
		AFP,
		[EnumMember]
		CPU,
		[EnumMember]
		GPU,
		[EnumMember]
		Case,
		[EnumMember]
		HDD,
		[EnumMember]
		Old,
		[EnumMember]
		Robbins,
		[EnumMember]
		Hub,
		[EnumMember]
		NewCooling,
		[EnumMember]
		T0,
		[EnumMember]
		None
	}

	[DataContractAttribute]
	public enum TempDeviceType
	{
		/// <summary>
		/// Numbering starts at 3, so default(TempDeviceType) is 0 and matches no named member.
		/// </summary>
		[EnumMember]
		[System.ComponentModel.Description("GPU Power Node")]
		GPUPowerNode = 3,

		[EnumMember]
		[System.ComponentModel.Description("Chassis Dial")]
		ChassisDial = 4,

		[EnumMember]
		[System.ComponentModel.Description("Temperature")]
		Temperature = 5,

		[EnumMember]
		[System.ComponentModel.Description("Voltage")]
		Voltage = 6,

		[EnumMember]
		[System.ComponentModel.Description("12V Rail Current Sense")]
		CurrentSense12V = 7
	}
}
