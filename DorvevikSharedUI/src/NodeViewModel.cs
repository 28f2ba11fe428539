
/*
 * A leaf node under a bridge that uses the shared base state unchanged.
 */
namespace Dorvevik.Shared.UI
{
	public class NodeViewModel : BridgeNodeViewModel
	{
	}
}
