using Dorvevik.Shared.Model;

namespace Dorvevik.Shared.UI
{
	public class NodeViewModel : BridgeNodeViewModel
	{
	}
}
