/*
 * Lists the update states, and each member's Description attribute holds the label text for it.
 */
using System.ComponentModel;

namespace Dorvevik.Shared.UI
{
	public enum UpdateStatusType
	{
		[Description("Unknown")]
		Unknown,

		[Description("Up-to-Date")]
		UptoDate,

		[Description("Update Available")]
		UpdateAvailable,

		[Description("Power Fan")]
		Downloading,

		[Description("Power Fan")]
		Updating,
		[Description("Update Failed")]
		FailedUpdate
	}
}
