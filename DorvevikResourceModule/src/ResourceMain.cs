using System.Collections.Generic;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

namespace Dorvevik.ResourceModule
{
    /// <summary>
    /// Module entry type. Init builds the main pane PowerView and the side panes AFPView, CPUView
    /// and ConfigView, in that order.
    /// </summary>
    public class ResourceMain : IModule
    {
        private readonly List<UserControl> mainPanes = new List<UserControl>();
        private readonly List<UserControl> sidePanes = new List<UserControl>();

        /// <summary>
        /// Empty until Init has run.
        /// </summary>
        public List<UserControl> SidePanes { get { return sidePanes; } }

        public List<UserControl> MainPanes { get { return mainPanes; } }

        public string Name { get { return "Resource"; } }

        public string Version { get { return GetType().Assembly.GetName().Version.ToString(); } }

        public ResourceMain()
        {
        }

        /// <summary>
        /// Runs after SharedUIMain.Inst.Init(), because the view models read CommonVM and the
        /// event aggregator in their constructors. ConfigView is built here, so its view model
        /// listens before the first OpenConfigEvent.
        /// </summary>
        public void Init()
        {
            if (mainPanes.Count > 0)
                return;
            mainPanes.Add(new PowerView());
            sidePanes.Add(new AFPView());
            sidePanes.Add(new CPUView());
            sidePanes.Add(new ConfigView());
        }
    }
}
