#region Using Directives

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dorvevik.Shared.UI;

#endregion

namespace Dorvevik.GraphModule
{
    /// <summary>
    /// Module entry type; its constructor does nothing. Init builds the one
    /// main pane, GraphView; its settings (GraphConfigView) open inside the configuration pane.
    /// </summary>
    public class GraphMain : IModule
    {
        #region Constructors

        public GraphMain()
        {
        }

        #endregion

        #region IModule

        private readonly List<UserControl> mainPanes = new List<UserControl>();
        private readonly List<UserControl> sidePanes = new List<UserControl>();

        public string Name { get { return "Graph"; } }

        public string Version { get { return GetType().Assembly.GetName().Version.ToString(); } }

        public List<UserControl> MainPanes { get { return mainPanes; } }

        public List<UserControl> SidePanes { get { return sidePanes; } }

        /// <summary>
        /// Runs after SharedUIMain.Inst.Init(), because the view model reads CommonVM and the
        /// event aggregator in its constructor.
        /// </summary>
        public void Init()
        {
            if (mainPanes.Count == 0)
                mainPanes.Add(new GraphView());
        }

        #endregion
    }
}
