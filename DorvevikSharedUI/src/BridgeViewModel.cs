/*
 * A bridge view model that owns its child nodes and can find one of them by ID.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;

using Telerik.Windows.Controls;


namespace Dorvevik.Shared.UI
{
	public class BridgeViewModel : BridgeNodeViewModel
	{
		ObservableCollection<NodeViewModel> nodeList;


		public ObservableCollection<NodeViewModel> NodeList 
		{
			get
			{
				if (nodeList == null)
				{
					nodeList = new ObservableCollection<NodeViewModel>();
				}
				return nodeList;
			}
		}

		/// <summary>
		/// Linear search that returns the first node whose ID equals devID, or null.
		/// </summary>
		public NodeViewModel GetNodeVM(Guid devID)
		{
			foreach (var devVM in this.NodeList)
			{
				if (devVM.ID == devID)
				{
					return devVM;
				}
			}
			return null;
		}
	}
}
